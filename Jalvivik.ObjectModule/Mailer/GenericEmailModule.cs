/*
 * Turns an XML email descriptor file into a composed email. Generate first calls CreateFromXml.
 * That method rewrites the file as UTF-8, then fills the caller's GenericEmailInfo from the first
 * EmailInfo element and from every Attachements/item entry. Generate then reads the template file
 * named by TemplateFilePath and hands the template and the info to
 * GenericEmailBuilder.ComposeEmail. WriteExceptionString is a separate step that stores an error
 * text back into the same descriptor's ExceptionStr element. Generate and CreateFromXml log
 * failures and rethrow them, while WriteExceptionString logs them and swallows them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jalvivik.Common;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;


namespace Jalvivik.ObjectModule.Mailer
{
    /// <summary>
    /// Holder filled by CreateFromXml. Attachements starts as an empty list and is only ever
    /// appended to, so reusing one instance across calls accumulates paths.
    /// </summary>
    public class GenericEmailInfo
    { 
        public string SendTo;
        public string From;
        public string FromDisplay;
        public string Subject;
        public string Title;
        public string HtmlBody;
        public string RecipientName;
        public string TemplateFilePath;
        public List<string> Attachements = new List<string>();
        public string ExceptionStr;
    }

    
    public class GenericEmailEx
    {
        /// <summary>
        /// The empty-string result remains only when CreateFromXml returns false, and that method
        /// either returns true or throws.
        /// </summary>
        protected static string Generate(string filePath, ref GenericEmailInfo emailInfo)
        {
            Logger.Instance.Trace("GenericEmail : Generate invoked.");
            string strEmailXml = string.Empty;
            try
            {
                if (CreateFromXml(filePath, ref emailInfo))
                {
                    string strTemplate = "";
                    // TemplateFilePath is set only by CreateFromXml, so this read must come after
                    // that call. A null path or a missing file throws here, and the exception is
                    // logged and rethrown below.
                    using (StreamReader sr = new StreamReader(emailInfo.TemplateFilePath))
                    {
                       strTemplate = sr.ReadToEnd();
                    }

                    Jalvivik.ObjectModule.MyKids.Reports.Builders.GenericEmailBuilder geb = new Jalvivik.ObjectModule.MyKids.Reports.Builders.GenericEmailBuilder(strTemplate);

                    strEmailXml = geb.ComposeEmail(emailInfo) ;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception caught in GenericEmail.Generate", ex);
                throw ex;
            }
            return strEmailXml;
        }

        /// <summary>
        /// Changes the descriptor file on disk before reading it: the file is converted to UTF-8
        /// and then loaded with XDocument. Any error while reading the values is logged and
        /// rethrown; otherwise the method returns true.
        /// </summary>
        protected static bool CreateFromXml(string filePath, ref GenericEmailInfo emailInfo)
        {
            Logger.Instance.Trace("GenericEmail : CreateFromXml invoked.");
            /*When reading the file, the xml encoding specified in the header was not considered and the xml was always defined as UTF8. This caused the data types not to be read correctly. This is now resloved*/
            try
            {
                // The detected encoding is used to decode the text correctly before it is
                // rewritten.
                Encoding xmlFormattingEncoding = CommonHelper.GetFileEncoding(filePath);
                //Default encoding (UTF8) to prevent UTF16 from crushing 
                try
                {
                    // Conversion failures are logged and skipped, so the later Load still runs on
                    // the untouched file.
                    String fileText = File.ReadAllText(filePath, xmlFormattingEncoding);
                    XDocument converted = XDocument.Parse(fileText, LoadOptions.PreserveWhitespace);
                    if (converted.Declaration != null)
                    {
                        // The declaration is changed to say utf-8 because File.WriteAllText writes
                        // UTF-8, and a declaration still naming the old encoding would not match
                        // the bytes. Without a declaration, the text is written back with the same
                        // content.
                        converted.Declaration.Encoding = "utf-8";
                        fileText = converted.Declaration + converted.ToString(SaveOptions.DisableFormatting);
                    }
                    File.WriteAllText(filePath, fileText);
                    Logger.Instance.Trace("GenericEmail.CreateFromXml - File " + filePath + " converted from encoding:" + xmlFormattingEncoding.EncodingName + " to UTF8.");
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("GenericEmail.CreateFromXml - Error converting " + filePath + " from encoding:" + xmlFormattingEncoding.EncodingName + " to UTF8, Error:" + ex.Message);
                    //file save under different encoding - ignore this error
                }

                var xdocument = XDocument.Load(filePath);
                // The query is lazy, so Element(...).Value runs inside the foreach below. An
                // EmailInfo lacking any of the eight children throws NullReferenceException there,
                // which is then logged and rethrown.
                var itemList = from item in xdocument.Descendants("EmailInfo")
                               select new
                               {
                                   sendTo_ = item.Element("SendTo").Value,
                                   from_ = item.Element("From").Value,
                                   fromDisplay_ = item.Element("FromDisplay").Value,
                                   subject_ = item.Element("Subject").Value,
                                   title_ = item.Element("Title").Value,
                                   templateFilePath_ = item.Element("TemplateFilePath").Value,
                                   recipientName_ = item.Element("RecipientName").Value,
                                   htmlBody_ = item.Element("HtmlBody").Value
                               };

                // Collects every item under any Attachements element in the document, not only
                // those under the EmailInfo that gets copied.
                var attachementsList = from item in xdocument.Descendants("Attachements").Elements("item")
                                       select new
                                       {
                                           filePath_ = (item.Value)
                                       };

                if (itemList != null)
                {
                    foreach (var aliasObj in itemList)
                    {
                        emailInfo.SendTo = aliasObj.sendTo_;
                        emailInfo.From = aliasObj.from_;
                        emailInfo.FromDisplay = aliasObj.fromDisplay_;
                        emailInfo.Subject = aliasObj.subject_;
                        emailInfo.Title = aliasObj.title_;
                        emailInfo.TemplateFilePath = aliasObj.templateFilePath_;
                        emailInfo.RecipientName = aliasObj.recipientName_;
                        emailInfo.HtmlBody = aliasObj.htmlBody_;
                        // Only the first EmailInfo element is copied; any later ones are ignored.
                        break;
                    }
                }

                if (attachementsList != null)
                {
                    foreach (var aliasObj in attachementsList)
                    {
                        emailInfo.Attachements.Add(aliasObj.filePath_);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception caught in GenericEmail.CreateFromXml", ex);
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Writes exceptionStr into the first //EmailInfo/ExceptionStr element and saves the file
        /// indented, ASCII-encoded and without an XML declaration. A null text, a missing element
        /// or any exception ends the call without rethrowing.
        /// </summary>
        protected static void WriteExceptionString(string filePath, string exceptionStr)
        {
            try
            {
               if(exceptionStr == null)
                   return ;

                Logger.Instance.Trace(string.Format("WriteExceptionString : {0}", exceptionStr));

                XDocument domDocument = XDocument.Load(filePath);

                XElement emailEx = domDocument.XPathSelectElement("//EmailInfo/ExceptionStr");
                if (emailEx == null)
                {
                    Logger.Instance.Error("Element //EmailInfo/ExceptionStr was not found");
                    return;
                }

                emailEx.Value = exceptionStr;

                XmlWriterSettings settings = new XmlWriterSettings()
                {
                    OmitXmlDeclaration = true,
                    Indent = true,
                    Encoding = Encoding.ASCII
                };
                using (XmlWriter writer = XmlTextWriter.Create(filePath, settings))
                {
                    domDocument.Save(writer);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception caught in GenericEmail.WriteExceptionString", ex);
                return;
            }
        }
    }
}
