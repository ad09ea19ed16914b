/*
 * Sends one email over SMTP using settings held by the instance, and returns null on success or an
 * error text instead of throwing. Send puts the machine name in place of a placeholder, builds the
 * client and message, adds attachments, and tries delivery once on the configured port. If that
 * fails and the port equals one of the two ports from EmailServerConfig, it switches to the other
 * one and tries once more. Send and SMTP failures are logged through Logger, and any inner
 * exception's message is appended to the returned text after RemoveTrailingDot trims the outer
 * message.
 */
using Jalvivik.Common;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace Jalvivik.ObjectModule.Mailer
{
    /// <summary>
    /// Send reads the properties on every call, so changing them between calls affects the next
    /// send.
    /// </summary>
    public class EmailSenderEx
    {
        /// <summary>
        /// The port is kept as text and parsed in each Send, so a non-numeric value shows up only
        /// as a returned error message. User and password default to empty strings.
        /// </summary>
        public EmailSenderEx(string host, string port, bool useSSL, bool useDefaultCreds, string user = "", string pass = "")
        {
            MailServerHost = host;
            MailServerPort = port;
            MailServerUseSSL = useSSL;
            MailServerDefaultCreds = useDefaultCreds;
            MailServerUser = user;
            MailServerPassword = pass;
        }

        public string MailServerHost
        {
            get;
            set;
        }
        public string MailServerPort
        {
            get;
            set;
        }
        public bool MailServerUseSSL
        {
            get;
            set;
        }
        public bool MailServerDefaultCreds
        {
            get;
            set;
        }
        public string MailServerUser
        {
            get;
            set;
        }
        public string MailServerPassword
        {
            get;
            set;
        }

        /// <summary>
        /// The subject and body must not be null, because they are searched before the try block,
        /// so a null throws instead of producing error text. The sendTo value goes to
        /// MailAddressCollection.Add, which accepts a comma-separated list of addresses.
        /// </summary>
        public string Send(string from, string fromDisplay, string sendTo, string subject, string body, bool isBodyHtml = true, List<string> fileAttachements = null)
        {
            // Replace all {COMPUTER_NAME} instances in mail subj and body 
            if (body.Contains(ComputerNamePlaceHolder))
            {
                body = body.Replace(ComputerNamePlaceHolder, System.Environment.MachineName);
            }

            if (subject.Contains(ComputerNamePlaceHolder))
            {
                subject = subject.Replace(ComputerNamePlaceHolder, System.Environment.MachineName);
            }

            SmtpClient smtpClient = null;
            try
            {
                // The client and the message are disposed when these blocks exit, including
                // through the early returns below. A FormatException from the port text or from an
                // invalid from address is handled by the outer catch.
                using (smtpClient = new SmtpClient(MailServerHost, Int32.Parse(MailServerPort)))
                {
                    using (MailMessage mailMsg = new MailMessage())
                    {
                        smtpClient.UseDefaultCredentials = MailServerDefaultCreds;
                        // Explicit credentials are set only when default credentials are not
                        // requested; with empty user and password this is a credential with empty
                        // strings, not null.
                        if (!MailServerDefaultCreds)
                        {
                            smtpClient.Credentials = new NetworkCredential(MailServerUser, MailServerPassword);
                        }

                        smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                        smtpClient.EnableSsl = MailServerUseSSL;

                        mailMsg.IsBodyHtml = isBodyHtml;
                        mailMsg.Body = body;
                        mailMsg.Subject = subject;
                        mailMsg.BodyEncoding = System.Text.Encoding.UTF8;

                        mailMsg.From = new MailAddress(from, fromDisplay);
                        mailMsg.To.Add(sendTo);

                        // A missing or unreadable attachment path stops the send and returns the
                        // raw exception message, which is neither logged nor trimmed of its
                        // trailing dot.
                        try
                        {
                            if (fileAttachements != null)
                            {
                                foreach (string fileAttach in fileAttachements)
                                {
                                    Attachment att = new Attachment(fileAttach);
                                    mailMsg.Attachments.Add(att);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            return e.Message;
                        }

                        // msgException holds the latest failure text and is returned when no retry
                        // happens or when the retry also fails.
                        string msgException = null;
                        try
                        {
                            Logger.Instance.Trace(string.Format("Sending email on port {0}", smtpClient.Port));
                            smtpClient.Send(mailMsg);
                            Logger.Instance.Trace(string.Format("Email has been sent on port {0}", smtpClient.Port));
                            return null;
                        }
                        catch (Exception e)
                        {
                            // For example, the outer message "Failure sending mail." with the
                            // inner message "Unable to connect" gives "Failure sending mail -
                            // Unable to connect"; only the outer text loses its dot.
                            msgException = RemoveTrailingDot(e.Message);
                            Logger.Instance.Error(String.Format("Exception caught in EmailSender.Send : {0}", e.Message), e);
                            if (e.InnerException != null)
                            {
                                string eInnerMessage = e.InnerException.Message;
                                Logger.Instance.Error(String.Format("Inner exception: {0}", eInnerMessage), e.InnerException);
                                msgException = String.Format("{0} - {1}", msgException, eInnerMessage);
                            }
                        }

                        // If we get in here, it's that we got the first exception

                        bool isFallback = false;

                        // Try fallback mechanism
                        if (smtpClient != null)
                        {
                            Logger.Instance.Trace("Initiating the fall back mechanism");
                            // Only a port equal to one of these two configured values causes a
                            // switch; for any other port no retry is made and the first error is
                            // returned.
                            int currentPort = Int32.Parse(EmailServerConfig.NON_SSL_PORT);

                            int SSLPort = Int32.Parse(EmailServerConfig.PORT);
                            if (smtpClient.Port == SSLPort)
                            {
                                Logger.Instance.Trace(string.Format("Fallback from SSL port ({0}) to nonSSL port ({1})", SSLPort, currentPort));
                                isFallback = true;
                                // Only the port changes; EnableSsl and the credentials keep their
                                // values for the retry.
                                smtpClient.Port = currentPort;
                            }
                            else if (smtpClient.Port == currentPort)
                            {
                                Logger.Instance.Trace(string.Format("Fallback from nonSSL port ({0}) to SSL port ({1})", currentPort, SSLPort));
                                isFallback = true;
                                smtpClient.Port = SSLPort;
                            }
                            else
                            {
                                Logger.Instance.Trace(string.Format("Unexpected SMTP port {0}", smtpClient.Port));
                            }

                            Logger.Instance.Trace(string.Format("Fallback completed. Retrying using port {0}", smtpClient.Port));
                        }

                        // Retry using the other port
                        if (isFallback)
                        {
                            // Exactly one retry is made, and its failure text replaces the first
                            // one.
                            try
                            {
                                Logger.Instance.Trace(string.Format("Sending email on port {0}", smtpClient.Port));
                                smtpClient.Send(mailMsg);
                                Logger.Instance.Trace(string.Format("Email has been sent on port {0}", smtpClient.Port));
                                return null;
                            }
                            catch (Exception e)
                            {
                                msgException = RemoveTrailingDot(e.Message);
                                Logger.Instance.Error(string.Format("Exception caught in EmailSender.Send : {0}", e.Message), e);
                                if (e.InnerException != null)
                                {
                                    string eInnerMessage = e.InnerException.Message;
                                    Logger.Instance.Error(string.Format("Inner exception: {0}", eInnerMessage), e.InnerException);
                                    msgException = string.Format("{0} - {1}", msgException, eInnerMessage);
                                }
                            }
                        }

                        // This is reached only after the first send failed, so msgException is
                        // already set by that catch.
                        return msgException;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors from parsing the port, constructing the client or message, or the from
                // address end up here and are reported in the same "outer - inner" form.
                string exceptionMesg = RemoveTrailingDot(e.Message);
                Logger.Instance.Error(String.Format("Exception caught in EmailSender.Send : {0}", exceptionMesg), e);
                if (e.InnerException != null)
                {
                    string eInnerMessage = e.InnerException.Message;
                    Logger.Instance.Error(String.Format("Inner exception: {0}", eInnerMessage), e.InnerException);
                    exceptionMesg = String.Format("{0} - {1}", exceptionMesg, eInnerMessage);
                }

                return exceptionMesg;
            }
        }

        /// <summary>
        /// Removes at most one final period: "Timeout." becomes "Timeout", "a.b" stays unchanged
        /// because its last dot is not the final character, and "x.." becomes "x.".
        /// </summary>
        private string RemoveTrailingDot(string s)
        {
            int lastIdx = s.LastIndexOf(".");
            if (lastIdx >= 0 && lastIdx == s.Length - 1)
            {
                s = s.Substring(0, lastIdx);
            }
            return s;
        }

        /// <summary>
        /// string.Replace matches this token case-sensitively, so "{computer_name}" in a subject or
        /// body is left as it is.
        /// </summary>
        private static readonly string ComputerNamePlaceHolder = "{COMPUTER_NAME}";
    }
}
