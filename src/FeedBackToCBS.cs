/*
 * Sends one feedback mail through the native mail functions imported below. SendMailToCBS stores
 * the sender, recipient, product id, body, attachment and kind in fields, then CheckUrl downloads
 * an XML document of mail server settings. OnDone loads that document, and ParseXml copies the
 * host, user, password and port into fields. SendMail then decodes them with AutoCode, logs in,
 * sets the address, attachment, subject and body, sends, and raises SendEmailComplete. The whole
 * chain runs synchronously on the caller's thread, and the fields carry state between steps, so
 * overlapping calls on one instance would mix their values.
 */
using System.Text;
using System.IO;
using System.Xml;
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FeedBack
{
    public class FeedBackToCBS
    {
        public enum FeedbackState
        {
            Feedback,
            ProductError,
            Tips,
        }

        #region delegate defination

        public delegate void SendEmailHandler(Object sender, EventArgs args);

        #endregion

        private const string dllPath = "VanMail.dll";
        /// <summary>
        /// Subject layout filled by GeneratedMailHeaders with sender, product id, source field and
        /// display text, in that order.
        /// </summary>
        private const string formatSubject = "T#{0}#{1}#{2}#{3}";

        /// <summary>
        /// GeneratedMailHeaders reads index 0, 1 or 2 for Feedback, ProductError and Tips, so this
        /// array and cbsShowEffect must stay aligned.
        /// </summary>
        private static string[] databaseSourcefield = new string[3] { "client:contact", "client:error", " client:tips" };
        private static string[] cbsShowEffect = new string[3] { "Contact from product", "Error from product", "Tips from product" };
        /// <summary>
        /// XOR key AutoCode applies to every downloaded server setting.
        /// </summary>
        private static string key = "YOUR_XOR_KEY";
        private SendEmailHandler sendEmailComplete;

        private WebClient webClient;

        /// <summary>
        /// Filled by ParseXml from the downloaded settings and decoded in place by Login.
        /// </summary>
        private string hostName = string.Empty;
        private string userName = string.Empty;
        private string password = string.Empty;
        private string userMail = string.Empty;
        private int pId;
        /// <summary>
        /// Message data stored by SendMailToCBS and read later by SendMail.
        /// </summary>
        private string content = string.Empty;
        private string affixPath = string.Empty;
        private string cbsMail = string.Empty;
        private string port = string.Empty;

        private FeedbackState feedState;

        private string urlPath = "http://support.example/interface.php?m=smtpinfo";

#region event

        /// <summary>
        /// Raised at the end of SendMail whether or not login and sending succeeded; it passes a
        /// null sender and null arguments and carries no result.
        /// </summary>
        public event SendEmailHandler SendEmailComplete
        {
            add { sendEmailComplete += value; }
            remove { sendEmailComplete -= value; }
        }

#endregion

        /// <summary>
        /// The native functions take strings marshalled as BSTR; Login and Send signal failure with
        /// a negative return value, which is what the checks in Login and SendMail test for.
        /// </summary>
        [DllImport(dllPath, EntryPoint = "Login")]
        private static extern int Login([MarshalAs(UnmanagedType.BStr)]string mailServer, [MarshalAs(UnmanagedType.BStr)]string userName,
                                        [MarshalAs(UnmanagedType.BStr)]string password, int nPort);

        [DllImport(dllPath, EntryPoint = "SetAddress")]
        private static extern void SetAddress([MarshalAs(UnmanagedType.BStr)]string userMail, [MarshalAs(UnmanagedType.BStr)]string cbsMail);

        [DllImport(dllPath, EntryPoint = "RemoveAllAffix")]
        private static extern void RemoveAllAffix();

        [DllImport(dllPath, EntryPoint = "AddAffixPath")]
        private static extern bool AddAffixPath([MarshalAs(UnmanagedType.BStr)]string affixPath);

        [DllImport(dllPath, EntryPoint = "SetMail")]
        private static extern void SetMail([MarshalAs(UnmanagedType.BStr)]string subject, [MarshalAs(UnmanagedType.BStr)]string content);

        [DllImport(dllPath, EntryPoint = "Send")]
        private static extern int Send();


        public FeedBackToCBS()
        {
            webClient = new WebClient();
        }

        /// <summary>
        /// Needs ParseXml to have run first: with no hostname it fails at once. Each setting is
        /// decoded in place, so a second call without a fresh download would decode already-decoded
        /// text. Convert.ToInt32 throws if the decoded port is not a number.
        /// </summary>
        private bool Login()
        {
            if (string.IsNullOrEmpty(hostName))
            {
                return false;
            }

            hostName = AutoCode(hostName, true);
            userName = AutoCode(userName, true);
            password = AutoCode(password, true);
            port     = AutoCode(port, true);

            int nport = Convert.ToInt32(port);

            bool bRet = true;

            if (Login(hostName, userName, password, nport) < 0)
            {
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Send the form content to CBS.
        /// </summary>
        /// <param name="userMail">sender email</param>
        /// <param name="cbsMail">receiver email</param>
        /// <param name="PID">Product ID</param>
        /// <param name="content">content</param>
        /// <param name="feedbackState">feedback kind</param>
        public void SendMailToCBS(string userMail, string cbsMail, int PID, string content, FeedbackState feedbackState)
        {
            // Passes an empty attachment path, which SendMail treats as no attachment.
            SendMailToCBS(userMail, cbsMail, PID, content, string.Empty, feedbackState);
        }

        /// <summary>
        /// Stores the message in fields and starts the download. Sending happens inside CheckUrl
        /// through OnDone, so when this returns the send has either run or been skipped because the
        /// response was empty. A download error propagates to the caller.
        /// </summary>
        public void SendMailToCBS(string userMail, string cbsMail, int PID, string content, string affixPath, FeedbackState feedbackState)
        {
            this.userMail  = userMail;
            this.cbsMail   = cbsMail;
            this.pId       = PID;
            this.content   = content;
            this.affixPath = affixPath;
            this.feedState = feedbackState;

            CheckUrl(urlPath);

        }


        private void SendMail()
        {
            bool bret = true;

            if (!Login())
            {
                bret = false;
            }

            if (bret)
            {
                SetAddress(userName, cbsMail);

                // Only a non-empty path clears the native attachment list and adds the new file.
                if (!string.IsNullOrEmpty(affixPath))
                {
                    RemoveAllAffix();
                    AddAffixPath(affixPath);
                }

                string subject = GeneratedMailHeaders(userMail, pId, feedState);
                SetMail(subject, content);
                
                if (Send() < 0)
                {
                    bret = false;
                }
            }

            if (sendEmailComplete != null)
            {
                sendEmailComplete(null, null);
            }
        }

        /// <summary>
        /// Example: userMail x, PID 5 and Feedback give T#x#5#client:contact#Contact from product.
        /// An enum value outside the three cases leaves both fields empty, giving T#x#5##.
        /// </summary>
        private static string GeneratedMailHeaders(string userMail, int PID, FeedbackState feedbackState)
        {
            string dataSourcefield = string.Empty;
            string showOfCbs       = string.Empty;
            string memo;

            switch (feedbackState)
            {
                case FeedbackState.Feedback:
                    dataSourcefield = databaseSourcefield[0];
                    showOfCbs = cbsShowEffect[0];
                    break;
                case FeedbackState.ProductError:
                    dataSourcefield = databaseSourcefield[1];
                    showOfCbs = cbsShowEffect[1];
                    break;
                case FeedbackState.Tips:
                    dataSourcefield = databaseSourcefield[2];
                    showOfCbs = cbsShowEffect[2];
                    break;
            }
            memo = string.Format(formatSubject, userMail, PID.ToString(), dataSourcefield, showOfCbs);
            
            return memo;
        }

        /// <summary>
        /// Reverses the encoding used for the server settings. With decode set, '*' is mapped back
        /// to '+', the text is padded with '=' to a multiple of four, and it is base64-decoded
        /// using the system default code page. The result is XORed with the key, which repeats, so
        /// character i pairs with key character i mod key length.
        /// </summary>
        private string AutoCode(string value, bool decode)
        {
            string retvalue = string.Empty;

            if (decode)
            {
                value = value.Replace("*", "+");

                // Example: a 10-character value gives mod 2, so two '=' are appended to reach 12.
                int mod = value.Length % 4;
                if (mod != 0)
                {
                    mod = 4 - mod;
                    for (int i = 0; i < mod; i++)
                    {
                        value += "=";
                    }
                }
                byte[] b = Convert.FromBase64String(value);
                value = System.Text.Encoding.Default.GetString(b);
            }

            int lenValue = value.Length;
            int lenKey = key.Length;

            int i1 = 0;
            ASCIIEncoding ASCII = new ASCIIEncoding();
            while (i1 < lenValue)
            {
                for (int i2 = 0; i2 < lenKey; i2++)
                {
                    if (i1 + i2 >= lenValue)
                    {
                        break;
                    }
                    // ASCIIEncoding turns any non-ASCII character into '?' before the XOR.
                    int iA = ASCII.GetBytes(value.Substring(i1 + i2, 1))[0];
                    int iB = ASCII.GetBytes(key.Substring(i2, 1))[0];
                    retvalue += (char)(iA ^ iB);
                }
                i1 = i1 + lenKey;
            }

            return retvalue;
        }
        
        /// <summary>
        /// The Uri constructor rejects a malformed address before any request is made. The response
        /// is decoded as UTF-8, and an empty response ends the chain without sending or raising
        /// SendEmailComplete.
        /// </summary>
        public void CheckUrl(string url)
        {
            Uri um = new Uri(url);
            webClient.Encoding = System.Text.Encoding.GetEncoding("UTF-8");
            string result = webClient.DownloadString(url);
            if (!string.IsNullOrEmpty(result))
            {
                OnDone(result);
            }
        }

        /// <summary>
        /// Asynchronous download handler: it ignores a failed download or a client that is still
        /// busy, and otherwise continues exactly like the synchronous path.
        /// </summary>
        private void webClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error != null || webClient.IsBusy)
            {
                return;
            }
            OnDone(e.Result);
        }

        /// <summary>
        /// Must run after the download and before SendMail, because ParseXml fills the settings
        /// that Login reads.
        /// </summary>
        private void OnDone(string result)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver means no external DTDs or entities are fetched while loading.
            xmlDoc.XmlResolver = null;
            // Drops one leading character if it is not '<', such as a byte order mark before the
            // root element; only the first character is examined.
            result             = Regex.Replace(result, @"^[^<]", @"");
            
            using (System.IO.StringReader reader = new System.IO.StringReader(result))
            {
                xmlDoc.Load(reader);
                XmlNode xmlNode = xmlDoc.DocumentElement;
                ParseXml(xmlNode);
            }

            SendMail();
        }

        /// <summary>
        /// Reads only direct children of the root element. Names match case-sensitively, unknown
        /// elements are ignored, and a repeated element keeps its last value. A missing element
        /// leaves that field's previous value in place.
        /// </summary>
        public void ParseXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                switch (node.Name)
                {
                    case "hostname":
                        {
                            hostName = node.InnerText;
                            break;
                        }
                    case "username":
                        {
                            userName = node.InnerText;
                            break;
                        }
                    case "password":
                        {
                            password = node.InnerText;
                            break;
                        }
                    case "port":
                        {
                            port = node.InnerText;
                            break;
                        }
                }
            }
        }
    }
}
