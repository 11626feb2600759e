using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;

namespace LiMaZipAndSend
{
      public static class MailMessageExtensions
      {
            /// <summary>
            /// Writes the message as an .eml file: SmtpClient drops it into a new empty pickup
            /// folder, and the one file found there is copied behind an "X-Unsent: 1" line.
            /// </summary>
            public static void SaveEmail(this MailMessage message, string fileName)
            {
                  if (string.IsNullOrEmpty(fileName))
                  {
                        return;
                  }
                  var pickupFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                  Directory.CreateDirectory(pickupFolder);
                  using (var smtpClient = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = pickupFolder })
                  {
                        smtpClient.Send(message);
                  }
                  using (var filestream = File.Open(fileName, FileMode.Create))
                  {
                        var binaryWriter = new BinaryWriter(filestream);

                        // make this document as a new mail.
                        binaryWriter.Write(Encoding.UTF8.GetBytes("X-Unsent: 1" + Environment.NewLine));
                        binaryWriter.Write(File.ReadAllBytes(Directory.GetFiles(pickupFolder).Single()));
                  }
                  Directory.Delete(pickupFolder, true);
                  var messageContents = File.ReadAllLines(fileName);
                  // The From and X-Sender lines are removed so the mail client fills in the sender
                  // itself. This also removes any body line that starts with "From:".
                  File.WriteAllLines(fileName, messageContents.Where(line => !line.StartsWith("X-Sender:", StringComparison.OrdinalIgnoreCase) && !line.StartsWith("From:", StringComparison.OrdinalIgnoreCase)).ToList());
            }
      }
}
