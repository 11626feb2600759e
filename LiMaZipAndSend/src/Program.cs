/*
 * Opens a support mail draft for the logs, passing the single argument as the version, otherwise a
 * placeholder.
 */
namespace LiMaZipAndSend
{
      class Program
      {
            static void Main(string[] args)
            {
                  if (args.Length == 1)
                  {
                        MailLogFiles.PackAndSendLogs(args[0]);
                  }
                  else
                  {
                        MailLogFiles.PackAndSendLogs("<unknown>");
                  }
            }
      }
}
