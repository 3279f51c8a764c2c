/*
 * Writes the given DateTime into AppState's LastConfigDateTime exactly as passed, then saves
 * AppState.
 */
using System;
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class SetLastConfigDateTimeCommand
    {
        public static void Execute(DateTime lastConfigDateTime)
        {
            AppState.Instance.LastConfigDateTime = lastConfigDateTime;
            AppState.Instance.Save(false);
        }
    }
}
