// Stand-in for MAPI, the helper that opens a new message in the Windows mail client (Simple MAPI).
// It hands the message, with its attachments, to the desktop's mail client through xdg-email.
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace EllaNex.TerminalInstaller
{
    internal class MAPI
    {
        private readonly List<string> _attachments = new List<string>();

        public void AddAttachment(string path)
        {
            _attachments.Add(path);
        }

        // Opens the message for the user to complete and send; returns when the mail client has taken it
        public void SendMailPopup(string subject, string body)
        {
            StringBuilder arguments = new StringBuilder();
            if (subject.Length > 0)
            {
                arguments.AppendFormat("--subject \"{0}\" ", subject);
            }
            if (body.Length > 0)
            {
                arguments.AppendFormat("--body \"{0}\" ", body);
            }
            foreach (string attachment in _attachments)
            {
                arguments.AppendFormat("--attach \"{0}\" ", attachment);
            }
            using (Process process = Process.Start("xdg-email", arguments.ToString()))
            {
                process.WaitForExit();
            }
        }
    }
}
