/*
 * Reads a comment and file details from environment variables and, when the comment carries an
 * <e-mail: tag, mails the local file to the listed addresses and then runs two sscm.exe commands
 * to set a custom field and the file's state. Main drives the whole sequence, sscmexe launches the
 * executable and logs its outcome, and Logger appends to two files in the log folder. The file
 * must be copied before the attachment is built from the copied path. Both commands run even when
 * sending fails, because send errors are only logged.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Mail;
using System.Net;
using System.Text.RegularExpressions;


namespace SendFileForReview
{ 
    public class Logger
    {
        /// <summary>
        /// Shared by both methods and reassigned on every call, then closed before the method
        /// returns, so no stream stays open between calls.
        /// </summary>
        static StreamWriter m_stream = null;
        public Logger()
        {
        }
      
       

        /// <summary>
        /// Opens Errors.log in append mode for each call and stamps every line with the same time,
        /// so "a\nb" is written as "T := a" and "T := b".
        /// </summary>
        public static void log(String p_str)
        {
            try
            {
                m_stream = new StreamWriter(Path.Combine(Environment.GetEnvironmentVariable("LOG_DIR") ?? @"C:\logs", "Errors.log"), true);
                String timestamp = DateTime.Now.ToString();
                String msg = timestamp + " := ";
                msg += p_str;
                msg = msg.Replace("\n", "\n" + timestamp + " := ");
                m_stream.WriteLine(msg);
                m_stream.Flush();
                m_stream.Close();
                
            }
            catch (Exception ex)
            {
                // A failure to write the log goes only to the console; callers never see it.
                Console.WriteLine(Convert.ToString(ex));

            }
        }
        /// <summary>
        /// Appends the text exactly as given, with no timestamp, to echoCommands.log; Main uses it
        /// to trace parsed address lists and masked commands.
        /// </summary>
        public static void write(String p_str)
        {
            try
            {
                m_stream = new StreamWriter(Path.Combine(Environment.GetEnvironmentVariable("LOG_DIR") ?? @"C:\logs", "echoCommands.log"), true);
                m_stream.WriteLine(p_str);
                m_stream.Flush();
                m_stream.Close();

            }
            catch (Exception ex)
            {
                Console.WriteLine(Convert.ToString(ex));

            }
        }

    }    
   
    class Program
    {
        static void Main(string[] args)
        {

            
            // Email will not fire if the comment does not contain <e-mail:



            String sSSCM_COMMENT = Environment.GetEnvironmentVariable("SSCM_COMMENT");
            
            if (sSSCM_COMMENT.Contains("<e-mail:"))
            {
                //Set up variables
                //Get email Search Index
                int Search_Start_index = sSSCM_COMMENT.IndexOf("<e-mail:");
                // When no '>' follows the tag, the address list runs to the end of the comment.
                int Search_end_index = sSSCM_COMMENT.IndexOf(">", Search_Start_index);
                if (Search_end_index == -1)
                {
                    Search_end_index = sSSCM_COMMENT.Length;
                }
                //Adjust String for substring
                Search_Start_index++;
                // For "<e-mail:a@x>" at index 0, the start index moves from 0 to 1 and the end
                // index is 11, so the length is 10 and the substring is "e-mail:a@x".
                int Search_length = Search_end_index - Search_Start_index;
                //Get email Address:
                String emailAddresses = sSSCM_COMMENT.Substring(Search_Start_index, Search_length);


                //Copy file to the email attachment directory
                String sSSCM_FILE = Environment.GetEnvironmentVariable("SSCM_FILE");
                String attachmentPath = Environment.GetEnvironmentVariable("ATTACHMENT_DIR") ?? @"C:\emailtrigger";
                String sSSCM_LOCALFILE = Environment.GetEnvironmentVariable("SSCM_LOCALFILE");
                FileInfo FIfileToSend = new FileInfo(sSSCM_LOCALFILE);
                // The copy takes the repository file name and overwrites any earlier copy with
                // that name, so the path built again at the attachment step points at this file.
                FIfileToSend.CopyTo(Path.Combine(attachmentPath, sSSCM_FILE), true);

                String sSSCM_USER = Environment.GetEnvironmentVariable("SSCM_USER");
                String sSSCM_Reposit = Environment.GetEnvironmentVariable("SSCM_REPOSITORY");
                String sSSCM_Branch = Environment.GetEnvironmentVariable("SSCM_BRANCH");
                
             
                MailMessage message = new MailMessage();

                // The first ':' is the one inside the "e-mail:" tag, so everything after it is the
                // address list.
                int endIndex = emailAddresses.IndexOf(":");
                // Semicolons at either end of the list are dropped, so no empty address is added.
                String sEmailAddress = emailAddresses.Substring(endIndex + 1).Trim(';');
                Logger.write(sEmailAddress);

                if (sEmailAddress.Contains(";"))
                {
                    endIndex = sEmailAddress.IndexOf(";");
                    // Each pass peels off the text before the first ';' as one recipient; a doubled
                    // ';' is skipped.
                    while (endIndex > 0)
                    {
                        String messageaddress = sEmailAddress.Substring(0, endIndex);
                        message.To.Add(messageaddress);
                        sEmailAddress = sEmailAddress.Substring(endIndex +1).TrimStart(';');

                        endIndex = sEmailAddress.IndexOf(";");
                        Logger.write(sEmailAddress);
                        
                    }
                }

                                           
                     // Adds the last address, or the only one when the list has no ';'.
                     message.To.Add(sEmailAddress);
                message.From = new MailAddress("FromAddress@isp.com");
                message.Subject = sSSCM_USER + " requests that you review " + sSSCM_FILE + "(attached)";
                String sMessage = sSSCM_USER + " would like for you to review the file " + sSSCM_FILE + " before it is checked in.\n";
                sMessage = sMessage + "The File was checked out from " + sSSCM_Branch + " branch and " + sSSCM_Reposit + " repository.\n";

                message.Body = sMessage;
                

      
                Attachment attachment = new Attachment(Path.Combine(attachmentPath, sSSCM_FILE));
                message.Attachments.Add(attachment);

                String sSMTP_HOST = Environment.GetEnvironmentVariable("SMTP_HOST") ?? "SMTP Host";
                String sSMTP_PORT = Environment.GetEnvironmentVariable("SMTP_PORT") ?? "25";
                // The port text is parsed with Convert.ToInt32 and falls back to "25" when
                // SMTP_PORT is unset.
                SmtpClient client = new SmtpClient(sSMTP_HOST, Convert.ToInt32(sSMTP_PORT));
                client.Credentials = new NetworkCredential("<username>", Environment.GetEnvironmentVariable("SMTP_PASSWORD") ?? "<password>");
                
                try
                {
                    client.Send(message);

                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, and execution continues to the field
                    // and state commands.
                    Logger.log("Sending e-mail error occurred: " + ex.Message);

                }



                //Change the Integration fields
                String sUser = "Administrator";
                String sPassword = Environment.GetEnvironmentVariable("SSCM_PASSWORD") ?? "password";
                String sIP = "127.0.0.1";
                String sPort = "4900";


                // File, branch and repository are quoted and escaped so a value containing '"'
                // stays one argument; the credentials and address are placed in the command as
                // they are.
                String sCommand = "setcustomfield \"" + EscapeArgument(sSSCM_FILE) + "\" 1004 unchecked -b\"" + EscapeArgument(sSSCM_Branch) + "\" -p\"" + EscapeArgument(sSSCM_Reposit) + "\" -y\"" + sUser + ":" + sPassword + "\" -z\"" + sIP + ":" + sPort + "\"";
                // The command is logged with its password masked, while the unmasked command is
                // what gets executed.
                Logger.write(sscmexe.MaskCredentials(sCommand));
                
                String sResult = sscmexe.sscmCMD(sCommand);
                Logger.log(sResult);

                //set the file's state to Tentative check in 
                sCommand = "setstate \"" + EscapeArgument(sSSCM_FILE) + "\" 17  -b\"" + EscapeArgument(sSSCM_Branch) + "\" -p\"" + EscapeArgument(sSSCM_Reposit) + "\" -y\"" + sUser + ":" + sPassword + "\" -z\"" + sIP + ":" + sPort + "\"";
                Logger.write(sscmexe.MaskCredentials(sCommand));
                
                // The state command runs after the field command whatever that command returned.
                sResult = sscmexe.sscmCMD(sCommand);
                Logger.log(sResult);

            }
            // end <e-mail in comment>

        }

        // Keeps a value inside its quoted command-line argument
        private static String EscapeArgument(String value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Replace("\"", "\\\"");
        }
    }


    public class sscmexe
    {
        //This method is the call to the sscm.exe that gets the return info
        public static string sscmCMD(string s_command)
        {
            string output = null; // The string containing the results of the CMD execution
            try
            {
                
                Process proc = new Process();//create a process
                proc.EnableRaisingEvents = false; 
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // SSCM_EXE overrides the default install path of the executable.
                proc.StartInfo.FileName = Environment.GetEnvironmentVariable("SSCM_EXE") ?? "C:\\Program Files\\Seapine\\Surround SCM\\sscm.exe";
                proc.StartInfo.Arguments = s_command;

                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardInput = true;
                proc.Start();
                // Standard output is read to the end before WaitForExit, which avoids a hang when
                // the child fills the output pipe and blocks.
                output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                int i_returnCodeValue = proc.ExitCode;
                // Only exit codes 0 and 1 are logged here; any other code passes silently, and its
                // output is still returned.
                if (i_returnCodeValue == 0)
                {
                    Logger.log("Command result was success for command: " + MaskCredentials(s_command));
                }
                else if (i_returnCodeValue == 1)
                {
                    Logger.log("Command result was Failed for command: " + MaskCredentials(s_command) + "\nCommand response was: " + output);
                }

            }
            catch (Exception ex)
            {

                Logger.log("SSCM Exception: " + Convert.ToString(ex));

            }
            // Null when the process could not start or an exception came before the output was
            // read; Main passes that null on to Logger.log.
            return output;
        }

        // Hides the password of the -y"user:password" argument before logging
        public static string MaskCredentials(string s_command)
        {
            if (s_command == null)
            {
                return null;
            }
            // Keeps the user name and replaces the password, so -y"admin:secret" becomes
            // -y"admin:****"; a command without a -y"user:password" argument is returned
            // unchanged.
            return Regex.Replace(s_command, "-y\"([^:\"]*):[^\"]*\"", "-y\"$1:****\"");
        }

    }
}
