/*
 * Drives an external whiteboard program through its URI scheme from a row of hub buttons, and
 * mails the finished board to meeting participants. Load reads optional SMTP settings and builds
 * the button group, and UIElementEvent maps each button's GUID to a launch, save, export, close or
 * email command. The email path saves the board as a .ffwb file and waits for a file watcher to
 * see it. It then exports a PNG and waits on a second watcher, whose handler sets a volatile flag
 * that releases the polling loop in the click handler. The mail goes out over SMTP when settings
 * were read, and otherwise through the Mandrill API, to every tracked user whose name parses as an
 * email address. The connect, disconnect and presentation callbacks keep that user list current,
 * and it is read only when mailing.
 */
using Intel.CFC.Plugin;
using Mandrill;
using Mandrill.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace SolviNor {
    /// <summary>
    /// Several fields below are static, so file name, flag and SMTP settings are shared by every
    /// instance of the plugin in the process.
    /// </summary>
    public class TeldeToWhiteboard : CFCPlugin {
        /// <summary>
        /// Returned by GetPluginInfo and also embedded in the PluginUI built by BuildPluginUI, so
        /// both report the same details.
        /// </summary>
        PluginInfo pluginDetails = new PluginInfo();
        PluginUIElementGroup wbGroup = new PluginUIElementGroup();
        /// <summary>
        /// Last status message shown to the hub; GetHubText returns it after FireHubTextUpdated is
        /// raised.
        /// </summary>
        private string HubText = "";
        /// <summary>
        /// Participants matched by Name; the names are later parsed as email addresses to pick mail
        /// recipients.
        /// </summary>
        private List<UserInfo> _users = new List<UserInfo>();

        /// <summary>
        /// UIElementEvent compares these against e.ElementId.ToString(), which yields the lowercase
        /// hyphenated Guid form, so they must stay in exactly that form to match.
        /// </summary>
        const string WB = "00000000-0000-0000-0000-100000000008"; //whiteboard
        const string WBE = "00000000-0000-0000-0000-100000000009"; //export
        const string WBS = "00000000-0000-0000-0000-100000000010"; // save
        const string WBC = "00000000-0000-0000-0000-100000000011"; //close
        const string WBM = "00000000-0000-0000-0000-100000000012"; //mail

        public TeldeToWhiteboard() {
        }

        private PluginUI UI;

        /// <summary>
        /// Base name shared by both watchers, both send methods and the final delete step; set only
        /// when an email run starts.
        /// </summary>
        private static string _fileName = "";
        /// <summary>
        /// Result of ReadSettings; true routes mail through SmtpClient, false through Mandrill.
        /// </summary>
        private static bool _useSmtp = false;
        /// <summary>
        /// Written by OnImageChanged on a watcher thread and polled by the email loop, so it is
        /// volatile to make the write visible to the poller.
        /// </summary>
        private static volatile bool _exported = false;
        /// <summary>
        /// Filled by ReadSettings and stay empty when the settings file is missing.
        /// </summary>
        private static string _smtpHost = "";
        private static string _smtpPort = "";
        private static string _smtpUser = "";
        private static string _smtpPwd = "";

        /// <summary>
        /// Created by OnFfwbChanged, so it exists only between the .ffwb save and the end of the
        /// email run.
        /// </summary>
        private FileSystemWatcher _imageWatcher;
        /// <summary>
        /// Non-null for the whole email run; the Email case treats a non-null value as busy and
        /// refuses a second run.
        /// </summary>
        private FileSystemWatcher _ffwbWatcher;

        public override void Load() {
            LogMessage("Plugin Loaded", null);

            // Settings are read before the UI is built; any failure leaves _useSmtp false, so mail
            // falls back to Mandrill.
            _useSmtp = ReadSettings();

            BuildPluginUI();
        }

        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        private bool ReadSettings() {
            // Relative path, resolved against the process working directory, which is why the log
            // message reports that directory.
            var configFilePath = "TeldetoWhiteboardSettings.xml";

            System.Xml.XmlReaderSettings XMLsettings = null;
            System.Xml.XmlReader XMLreader = null;

            if (!File.Exists(configFilePath)) {
                this.LogMessage(string.Format("{0} +  does not exist or permision denied in folder {1}!", configFilePath, Directory.GetCurrentDirectory()), null);
                return false;
            }

            //open
            try {
                XMLsettings = new System.Xml.XmlReaderSettings();
                // Auto conformance lets the reader accept either a full document or a fragment.
                XMLsettings.ConformanceLevel = System.Xml.ConformanceLevel.Auto;
                XMLsettings.IgnoreComments = true;
                // Closing the reader then also releases the underlying file handle.
                XMLsettings.CloseInput = true;
                XMLsettings.IgnoreProcessingInstructions = true;

                XMLreader = System.Xml.XmlReader.Create(configFilePath, XMLsettings);
            } catch (Exception ex) {
                this.LogMessage("Error create xml-reader! ", ex);
                return false;
            }

            try {
                if (XMLreader != null) {
                    // The reader only moves forward, so Host, Port, User and Pwd must appear in
                    // this order. Any exception returns false, and fields already read keep their
                    // values.
                    XMLreader.ReadToFollowing("Host");
                    _smtpHost = XMLreader.ReadElementString("Host");

                    XMLreader.ReadToFollowing("Port");
                    _smtpPort = XMLreader.ReadElementString("Port");

                    XMLreader.ReadToFollowing("User");
                    _smtpUser = XMLreader.ReadElementString("User");

                    XMLreader.ReadToFollowing("Pwd");
                    _smtpPwd = XMLreader.ReadElementString("Pwd");
                }
                XMLreader.Close();
            } catch (Exception ex) {
                this.LogMessage("Error populate xml fields! ", ex);
                return false;
            } finally {
                XMLreader.Close();
            }
            // Reached only when all four elements were read, which selects SMTP delivery.
            return true;
        }

        /// <summary>
        /// Builds the single UI object that GetUI hands out; called once from Load.
        /// </summary>
        public void BuildPluginUI() {

            pluginDetails.Name = "SolviNor";
            pluginDetails.Id = new System.Guid("12345678-1234-1234-5678-123456789012");
            pluginDetails.Description = "SolviNor, a Whiteboard application to collaborate with.";
            pluginDetails.Copyright = "Copyright (C) 2017 TeldeTo - All Rights Reserved";
            pluginDetails.Company = "Whiteboard";

            //define the UI parameters plugin
            UI = new PluginUI() {
                pluginInfo = pluginDetails,
                Groups = new List<PluginUIElementGroup>()
            };

            //define the required UI groups, this is the container for the Unite Hub UI Elements, all elements need to belong to a group.
            wbGroup.GroupName = "TeldeTo Whiteboard";
            // The icon bytes come from a pack URI to a resource compiled into the assembly.
            wbGroup.ImageBytes = ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative));

            // Each element's GUID is the value UIElementEvent switches on, so a button and its
            // case must share the same constant.
            wbGroup.UIElements = new List<PluginUIElement>{
                                    new PluginUIElement(new Guid(WB), UIElementType.Button, "Open", "", ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative))),
                                    new PluginUIElement(new Guid(WBM), UIElementType.Button, "Email", "", ResourceToBytes(new System.Uri("/SolviNor;component/unite_icons_email_80x80.png", System.UriKind.Relative))),
                                    new PluginUIElement(new Guid(WBC), UIElementType.Button, "Close", "", ResourceToBytes(new System.Uri("/SolviNor;component/unite_icons_close_80x80.png", System.UriKind.Relative)))
            };

            UI.Groups.Add(wbGroup);
        }

        public override void UnLoad() {
            LogMessage("Plugin Unloaded", null);
        }

        public override void UserConnected(UserEventArgs e) {
            // Skipping names already present stops a reconnect from adding the same recipient
            // twice.
            if (_users.Find(u => u.Name == e.TargetUser.Name) == null) {
                _users.Add(e.TargetUser);
            }
        }

        public override void UserDisconnected(UserEventArgs e) {
            // Removes every entry with that name, including duplicates added by other paths.
            _users.RemoveAll(u => u.Name == e.TargetUser.Name);
        }

        public override void UserPresentationStart(UserEventArgs e) {
            // Replaces the whole list with the host's current set rather than merging it.
            _users = e.CurrentUsers;
        }

        public override void UserPresentationEnd(UserEventArgs e) {
            _users.Clear();
        }

        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.InheritanceDemand, Name = "FullTrust")]
        [IODescription("FileSystemWatcherDesc")]
        public async override void UIElementEvent(UIEventArgs e) {
            switch (e.ElementId.ToString()) {
                case (WB):
                    // Open makes the hub background transparent and launches the whiteboard
                    // through its URI scheme, without checking whether it already runs.
                    FireIsHubBackgroundTransparent(true);
                    LogMessage("Teldeto whiteboard started.", null);
                    Process.Start("teldeto.whiteboard:");
                    break;
                case (WBE):
                    if (IsFFNotes2Running()) {
                        LogMessage("Teldeto whiteboard exported.", null);
                        // A fresh GUID file name per export keeps earlier exports from being
                        // overwritten.
                        Process.Start("teldeto.whiteboard:cmd=export&file=" + Guid.NewGuid().ToString() + ".png");
                    } else {
                        HubText = "TeldeTo Whiteboard - Not running!";
                        ShowHubToast(HubText, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                    }
                    break;
                case (WBS):
                    if (IsFFNotes2Running()) {
                        LogMessage("Teldeto whiteboard saved.", null);
                        Process.Start("teldeto.whiteboard:cmd=saveas&file=" + Guid.NewGuid().ToString() + ".ffwb");
                    } else {
                        HubText = "TeldeTo Whiteboard - Not running!";
                        ShowHubToast(HubText, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                    }
                    break;
                case (WBC):
                    if (IsFFNotes2Running()) {
                        // Presenters are stopped and the background made opaque again before the
                        // whiteboard is told to close.
                        FireStopAllPresenters();
                        FireIsHubBackgroundTransparent(false);
                        LogMessage("Teldeto whiteboard closed.", null);
                        Process.Start("teldeto.whiteboard:cmd=close");
                    } else {
                        HubText = "TeldeTo Whiteboard - Not running!";
                        ShowHubToast(HubText, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                    }
                    break;
                case (WBM):
                    LogMessage("Teldeto whiteboard emailed.", null);

                    var machineName = System.Environment.MachineName;
                    var date = DateTime.Now.ToLongDateString();
                    // Parts are joined without padding, so 14:35:27 gives "143527".
                    var now = DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString();

                    // The null-watcher check is the busy guard: a second Email click during a run
                    // falls to the else branch.
                    if (IsFFNotes2Running() && _ffwbWatcher == null) {
                        _fileName = machineName + " " + date + " " + now;
                        _ffwbWatcher = new FileSystemWatcher();

                        // Watches My Pictures, the folder the send and delete steps also build
                        // their paths from.
                        _ffwbWatcher.Path = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                        _ffwbWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                        _ffwbWatcher.Filter = "*.ffwb";
                        _ffwbWatcher.Changed += new FileSystemEventHandler(OnFfwbChanged);
                        _ffwbWatcher.EnableRaisingEvents = true;
                        // The save command starts the chain: OnFfwbChanged sees the file and
                        // issues the export, and OnImageChanged then sets _exported.
                        Process.Start("teldeto.whiteboard:cmd=saveas&file=" + _fileName + ".ffwb");

                        // Polls every 100 ms for at most 600 rounds, about 60 seconds, and leaves
                        // as soon as _exported is set.
                        for (int waits = 0; !_exported && waits < 600; waits++) {
                            await Task.Delay(100); //wait for export is completed, a minute at most...
                        }

                        // On timeout no mail is sent, but the cleanup below still runs.
                        if (_exported) {
                            var from = "whiteboard@whiteboard-mailer.example";
                            var subject = "TeldeTo Whiteboard";
                            var body = string.Format("Attached files contain the whiteboard from your meeting at {0}.", _fileName);

                            if (_useSmtp) {
                                SendWithSmtp(from, subject, body);
                            } else {
                                await SendWithMandrill(from, subject, body);
                            }

                            // Reset so the next run waits for its own export again.
                            _exported = false;
                        }

                        // Disposing and nulling _ffwbWatcher clears the busy guard so Email can be
                        // used again.
                        _ffwbWatcher.Dispose();
                        _ffwbWatcher = null;
                        _imageWatcher?.Dispose();
                        _imageWatcher = null;

                        // Both files are removed whether or not mail was sent; File.Delete does
                        // nothing when the file is missing.
                        File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\" + _fileName + ".ffwb");
                        File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\" + _fileName + ".png");
                    } else {
                        HubText = "TeldeTo Whiteboard - Busy, try later!";
                        // "Not running" overrides "Busy" when the whiteboard process is absent.
                        if (!IsFFNotes2Running()) {
                            HubText = "TeldeTo Whiteboard - Not running!";
                        }

                        ShowHubToast(HubText, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                    }

                    break;
            }

            // Every branch ends by telling the host to re-read HubText and the UI.
            FireHubTextUpdated();
            FireUIUpdated();
        }

        /// <summary>
        /// Compares process names exactly, without extension and case-sensitively.
        /// </summary>
        private bool IsFFNotes2Running() {
            foreach (var proc in Process.GetProcesses()) {
                if (proc.ProcessName == "FFNotes2") {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on a watcher thread. The name check ignores other .ffwb files in the folder, and
        /// disabling the watcher stops repeated Changed events for the same write from issuing a
        /// second export.
        /// </summary>
        private void OnFfwbChanged(Object source, FileSystemEventArgs e) {
            if (e.Name.Contains(_fileName+".ffwb")) {
                _ffwbWatcher.EnableRaisingEvents = false;

                _imageWatcher = new FileSystemWatcher();

                _imageWatcher.Path = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                _imageWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                _imageWatcher.Filter = "*.png";
                _imageWatcher.Changed += new FileSystemEventHandler(OnImageChanged);
                _imageWatcher.EnableRaisingEvents = true;
                // The export is requested only after the save was seen, so the PNG reflects the
                // saved board.
                Process.Start("teldeto.whiteboard:cmd=export&file=" + _fileName + ".png");
            }
        }

        private void OnImageChanged(Object source, FileSystemEventArgs e) {
            if (e.Name.Contains(_fileName + ".png")) {
                _imageWatcher.EnableRaisingEvents = false;
                // The pause delays the flag so the poller does not attach a half-written PNG;
                // AttachmentOk still checks for locks afterwards.
                System.Threading.Thread.Sleep(1500); //time for the write to finish...

                _exported = true;
            }
        }

        /// <summary>
        /// Tries to open the file with no sharing. Any IOException, including
        /// FileNotFoundException, which derives from it, or an access denial counts as locked.
        /// </summary>
        private bool IsFileLocked(string fileName) {
            FileStream stream = null;

            var file = new FileInfo(fileName);

            try {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            } catch (IOException) {
                return true;
            } catch (UnauthorizedAccessException) {
                return true;
            } finally {
                if (stream != null)
                    stream.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Example: a file locked throughout is retried 51 times with a 100 ms sleep each, about
        /// 5.1 seconds, then the final check returns false. A missing file returns false at once.
        /// </summary>
        private bool AttachmentOk(string fileName) {
            if (File.Exists(fileName)) {
                int tries = 0;
                bool done = false;
                while (!done) {
                    tries++;
                    if (IsFileLocked(fileName)) {
                        System.Threading.Thread.Sleep(100);
                        if (tries>50) {
                            done = true;
                        }
                    } else {
                        done = true;
                    }
               }

                // Rechecked once more, so a file still locked after the retries is reported as not
                // usable.
                return !IsFileLocked(fileName);
            }

            return false;
        }

        /// <summary>
        /// Attaches whichever of the two files passes AttachmentOk; the mail is still sent with no
        /// attachments if neither does.
        /// </summary>
        private void SendWithSmtp(string from, string subject, string body) {
            Attachment attachmentWb = null;
            var fileLocationWb = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\" + _fileName + ".ffwb";
            if (AttachmentOk(fileLocationWb)) {
                // The .ffwb file goes out as an octet stream, with its creation, write and access
                // times copied into the content disposition.
                attachmentWb = new Attachment(fileLocationWb, System.Net.Mime.MediaTypeNames.Application.Octet);

                var cd = attachmentWb.ContentDisposition;
                cd.CreationDate = File.GetCreationTime(fileLocationWb);
                cd.ModificationDate = File.GetLastWriteTime(fileLocationWb);
                cd.ReadDate = File.GetLastAccessTime(fileLocationWb);
            }

            Attachment attachmentImage = null;
            var fileLocationImg = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\" + _fileName + ".png";
            if (AttachmentOk(fileLocationImg)) {
                // The PNG is marked inline with a random Content-Id and an explicit image/png type
                // and file name.
                attachmentImage = new Attachment(fileLocationImg);
                
                attachmentImage.ContentDisposition.Inline = true;
                attachmentImage.ContentDisposition.DispositionType = "inline";
                attachmentImage.ContentId = Guid.NewGuid().ToString();
                attachmentImage.ContentType.MediaType = "image/png";
                attachmentImage.ContentType.Name = Path.GetFileName(fileLocationImg);
            }

            using (MailMessage mail = new MailMessage()) {
                foreach (var user in _users) {
                    try {
                        // The MailAddress constructor throws on a malformed address; that user is
                        // skipped and a log line written.
                        MailAddress address = new MailAddress(user.Name);
                        if (!mail.To.Contains(address)) {
                            mail.To.Add(address);
                        }
                    } catch (Exception) {
                        LogMessage("UserInfo.Name ha an incorrect email format", null);
                    }
                }

                mail.Subject = subject;
                mail.Body = body;

                if (attachmentWb!=null) {
                    mail.Attachments.Add(attachmentWb);
                }

                if (attachmentImage!=null) {
                    mail.Attachments.Add(attachmentImage);
                }

                using (SmtpClient client = new SmtpClient()) {
                    try {
                        // Sender and From are the SMTP login name, so the User setting must itself
                        // parse as an address or the general catch shows a toast.
                        mail.From = new MailAddress(_smtpUser);
                        mail.Sender = new MailAddress(_smtpUser);
                        client.SendCompleted += new SendCompletedEventHandler(SendCompletedCallback);

                        // SSL is always on and the timeout is 60 seconds.
                        client.EnableSsl = true;
                        client.Timeout = 60000;
                        client.Host = _smtpHost;
                        // Convert.ToInt32 throws on an empty or non-numeric Port; the general
                        // catch turns that into a toast.
                        client.Port = Convert.ToInt32(_smtpPort);
                        client.DeliveryMethod = SmtpDeliveryMethod.Network;
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(_smtpUser, _smtpPwd);
                        // Send is synchronous and blocks the calling thread until the server
                        // answers or the timeout passes.
                        client.Send(mail);
                        // Reached only when Send did not throw; the callback is invoked directly
                        // with no error and not cancelled, so it shows "Message sent.".
                        SendCompletedCallback(client, new AsyncCompletedEventArgs(null, false, null));
                    } catch (SmtpException smtpEx) {
                        // Joins up to three levels of exception messages with "::" so the
                        // underlying network cause appears in the toast.
                        var SmtpErrText = smtpEx.Message + "::";
                        if (smtpEx.InnerException != null) {
                            SmtpErrText = SmtpErrText + smtpEx.InnerException.Message + "::";
                            if (smtpEx.InnerException.InnerException != null) {
                                SmtpErrText = SmtpErrText + smtpEx.InnerException.InnerException.Message + "::";
                            }
                        }

                        ShowHubToast("Smtp exception : " + SmtpErrText, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                    } catch (Exception ex) {
                        ShowHubToast("Exception : " + ex.Message, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                    }
                }
            }
        }

        /// <summary>
        /// Turns completion arguments into hub toasts; with the direct call from SendWithSmtp only
        /// the "Message sent." branch runs.
        /// </summary>
        private void SendCompletedCallback(object sender, AsyncCompletedEventArgs e) {
            if (e.Error != null) {
                ShowHubToast("Error : " + e.Error.ToString() + " ## " + e.UserState, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
            }

            if (e.Cancelled) {
                ShowHubToast("Send canceled. " + e.UserState, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
            } else {
                ShowHubToast("Message sent.", ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
            }
        }

        /// <summary>
        /// Uses the same attachment and recipient rules as the SMTP path, but reads each file fully
        /// into a byte array for the API.
        /// </summary>
        private async Task SendWithMandrill(string from, string subject, string body) {
            var attachmentWbFileLocation = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\" + _fileName + ".ffwb";
            var attachmentImageFileLocation = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\" + _fileName + ".png";

            try {
                MandrillAttachment attachmentWb = null;
                if (AttachmentOk(attachmentWbFileLocation)) {
                    // The .ffwb attachment is labelled application/ffwb.
                    attachmentWb = new MandrillAttachment("application/ffwb", _fileName + ".ffwb", File.ReadAllBytes(attachmentWbFileLocation));
                }

                MandrillAttachment attachmentImage = null;
                if (AttachmentOk(attachmentImageFileLocation)) {
                    attachmentImage = new MandrillAttachment("image/png", _fileName + ".png", File.ReadAllBytes(attachmentImageFileLocation));
                }

                List<MandrillMailAddress> Addresses = new List<MandrillMailAddress>();
                foreach (var user in _users) {
                    try {
                        // Built only to validate the name; a malformed one throws and that user is
                        // skipped.
                        MailAddress address = new MailAddress(user.Name);
                        MandrillMailAddress mAddress = new MandrillMailAddress(user.Name);
                        if (!Addresses.Contains(mAddress)) {
                            Addresses.Add(mAddress);
                        }
                    } catch (Exception) {
                        LogMessage("UserInfo.Name ha an incorrect email format", null);
                    }
                }

                // Unlike the SMTP path, the from argument is used here as the sender address.
                var message = new MandrillMessage() {
                    FromEmail = from,
                    To = Addresses,
                    Subject = subject,
                    Text = body
                };

                List<MandrillAttachment> attachments = new List<MandrillAttachment>();
                if (attachmentWb != null) {
                    attachments.Add(attachmentWb);
                }
                if (attachmentImage != null) {
                    attachments.Add(attachmentImage);
                }
                message.Attachments = attachments;

                var api = new MandrillApi("YOUR_MANDRILL_API_KEY");
                // The API returns one result per recipient.
                var results = await api.Messages.SendAsync(message);

                // Each status becomes a toast; Scheduled and Queued are reported as sent, and any
                // other status shows nothing.
                foreach (var result in results) {
                    switch (result.Status) {
                        case (MandrillSendMessageResponseStatus.Invalid):
                            ShowHubToast("Email invalid " + result.Email, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                            ShowHubToast("Reason " + result.RejectReason, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                            break;
                        case (MandrillSendMessageResponseStatus.Sent):
                            ShowHubToast("Email sent " + result.Email, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                            break;
                        case (MandrillSendMessageResponseStatus.Rejected):
                            ShowHubToast("Email rejected " + result.Email, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                            ShowHubToast("Reason " + result.RejectReason, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                            break;
                        case (MandrillSendMessageResponseStatus.Scheduled):
                            ShowHubToast("Email sent " + result.Email, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                            break;
                        case (MandrillSendMessageResponseStatus.Queued):
                            ShowHubToast("Email sent " + result.Email, ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
                            break;
                    }
                }

                // Tells the host to refresh after the per-recipient toasts.
                FireHubTextUpdated();
                FireUIUpdated();
            } catch (Exception ex){
                ShowHubToast("Smtp exception : " + ex.ToString(), ResourceToBytes(new System.Uri("/SolviNor;component/Square80x80Logo.scale-100.png", System.UriKind.Relative)), 60);
            }
        }

        /// <summary>
        /// Always returns the same UI object built in BuildPluginUI, regardless of the user asking.
        /// </summary>
        public override PluginUI GetUI(UserEventArgs e) {
            return UI;
        }

        public override PluginInfo GetPluginInfo() {
            return pluginDetails;
        }

        public override string GetHubText() {
            return HubText;
        }
    }
}
