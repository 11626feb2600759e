using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Text;

namespace LiMaZipAndSend
{
      public static class MailMessageExtensions
      {
            /// <summary>
            /// Writes the message as an .eml file through the internal MailWriter, using
            /// reflection. This relies on internal member names in System.Net.Mail that can change
            /// between framework builds.
            /// </summary>
            public static void SaveEmail(this MailMessage message, string fileName)
            {
                  if (string.IsNullOrEmpty(fileName))
                  {
                        return;
                  }
                  var bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;

                  var type = typeof(SmtpClient).Assembly.GetType("System.Net.Mail.MailWriter");
                  using (var filestream = File.Open(fileName, FileMode.Create))
                  {
                        var binaryWriter = new BinaryWriter(filestream);

                        // make this document as a new mail.
                        binaryWriter.Write(Encoding.UTF8.GetBytes("X-Unsent: 1" + Environment.NewLine));

                        var mailWriterContructor = type.GetConstructor(bindingFlags, null, new Type[] { typeof(Stream) }, null);
                        var mailWriter = mailWriterContructor.Invoke(new object[] { filestream });

                        var sendMethod = typeof(MailMessage).GetMethod("Send", bindingFlags);
                        // The two flags are passed positionally to the internal Send method, and
                        // both are true.
                        sendMethod.Invoke(message, bindingFlags, null, new object[] { mailWriter, true, true }, null);

                        var closeMethod = mailWriter.GetType().GetMethod("Close", bindingFlags);
                        closeMethod.Invoke(mailWriter, bindingFlags, null, new object[] { }, null);
                  }
                  var messageContents = File.ReadAllLines(fileName);
                  // The From and X-Sender lines are removed so the mail client fills in the sender
                  // itself. This also removes any body line that starts with "From:".
                  File.WriteAllLines(fileName, messageContents.Where(line => !line.StartsWith("X-Sender:", StringComparison.OrdinalIgnoreCase) && !line.StartsWith("From:", StringComparison.OrdinalIgnoreCase)).ToList());
            }
      }
}
