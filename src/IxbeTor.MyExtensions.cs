/*
 * Adds an XElement lookup that finds a child by name in the given namespace, then tries the same
 * name with no namespace, and returns null if neither exists.
 */
using System;
using System.Xml.Linq;

namespace IxbeTor
{
    public static class MyExtensions
    {
        public static XElement GetElementIgnoreNamespace(this XElement root, XNamespace namespaceName, String elementName)
        {
            XElement element = root.Element(namespaceName + elementName);
            if (element == null)
            {
                element = root.Element(elementName);
            }
            return element;
        }
    }
}
