/*
 * Opens the phone's email composer with the support address and subject filled in, so the user
 * only writes and sends the message.
 */
using Microsoft.Phone.Tasks;

namespace IxbeTor.Command
{
    public static class ContactSupportCommand
    {
        public static void Execute()
        {
            EmailComposeTask emailComposeTask = new EmailComposeTask();
            emailComposeTask.To = "support@garsario.com";
            emailComposeTask.Subject = "IxbeTor for Windows Phone";
            emailComposeTask.Show();
        }
    }
}
