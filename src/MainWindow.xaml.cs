/*
 * Shows the contents of PST folders and previews the chosen message as an HTML page in a
 * WebBrowser control. Choosing a folder, a grid row or a newly loaded folder tree lets the view
 * model load items; the message is then reopened from the PST file by its EntryId and built into a
 * page with a header, an optional calendar or contact card, a sanitized body with inline images
 * embedded as data URIs, and attachment links. Each page is written to a temp HTML file.
 * Attachments are saved to a per-preview temp folder that CleanupPreviewAttachments deletes before
 * the next preview, and _previewTempFolder and _previewHtmlFile track those files. Clicks inside
 * the page pass through MailPreviewBrowser_Navigating, which opens saved attachments or hands
 * external links to the shell. The window also handles licence activation, purchase and help
 * links, and asks for confirmation before closing.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Aspose.Imaging;
using Aspose.Imaging.ImageOptions;
using Ganss.Xss;
using LicenseApi;
using Microsoft.Win32;
using IxsaTra.loggers;
using IxsaTra.Models;
using IxsaTra.Services;
using IxsaTra.ToolDetails;
using IxsaTra.ViewModels;
using IxsaTra.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace IxsaTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private MapiMessage _selectedMapiMessage;
        /// <summary>
        /// Created once in the constructor and used as the DataContext; every folder load, mail
        /// load, version status update and close-time cleanup goes through this one instance.
        /// </summary>
        private readonly MainViewModel _viewModel;



        /// <summary>
        /// Per-preview folder under the temp path that holds every attachment saved while one page
        /// is built. SavePreviewAttachment creates it on first use, CleanupPreviewAttachments
        /// deletes it and sets it back to null, and MailPreviewBrowser_Navigating requires every
        /// clicked attachment path to lie inside it.
        /// </summary>
        private string _previewTempFolder;
        /// <summary>
        /// Path of the temp HTML file the browser currently shows; NavigateBrowserToHtml records it
        /// after navigating, and DeletePreviewHtmlFile removes the file and clears this field.
        /// </summary>
        private string _previewHtmlFile;

        // Mail HTML is not trusted: scripts, event handlers and script links are removed before it
        // goes into the script-enabled preview page. cid: and data: image sources stay for the
        // inline images, and mailto: links for the link handler.
        private static readonly HtmlSanitizer _mailHtmlSanitizer = new HtmlSanitizer
        {
            AllowedSchemes = { "cid", "data", "mailto" }
        };

        private readonly Dictionary<string, MapiAttachment> _previewAttachments = new Dictionary<string, MapiAttachment>();
        private readonly Dictionary<string, string> _previewAttachmentFiles = new Dictionary<string, string>();

        /// <summary>
        /// Builds and wires up the window; any failure is logged and rethrown, so a half-built
        /// window is never returned to the caller.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();

                // The view model is created before the licence check below, because
                // InitializeLicenseStatus passes its result to this instance through
                // SetVersionStatus.
                _viewModel = new MainViewModel();
                DataContext = _viewModel;

                // Initialize license status
                InitializeLicenseStatus();

                Title = CToolDetails.ToolTitle;

                if (DataContext is MainViewModel mainViewModel)
                {
                    // Listens for FolderTree and SelectedMailBody changes, which start the
                    // automatic first preview and blank the page.
                    mainViewModel.PropertyChanged += MainViewModel_PropertyChanged;
                }

                if (FindName("MailPreviewBrowser") is WebBrowser previewBrowser)
                {
                    // Every navigation of the preview control passes through
                    // MailPreviewBrowser_Navigating, including clicks on attachment and mail links
                    // inside the generated page.
                    previewBrowser.Navigating += MailPreviewBrowser_Navigating;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Loads the chosen folder's items into the view model and previews the first one straight
        /// away. Errors are only logged, because an async void handler has no caller to report to.
        /// </summary>
        private async void FolderTreeItem_Selected(object sender, RoutedEventArgs e)
        {
            try
            {
                // TreeViewItem.Selected bubbles up through the parent items; marking it handled
                // stops each ancestor from running this handler and loading its own folder over
                // the chosen one.
                e.Handled = true;

                if (sender is not TreeViewItem treeViewItem)
                    return;

                if (treeViewItem.DataContext is not PstFolderNode selectedFolder)
                    return;

                await _viewModel.LoadFolderItemsAsync(selectedFolder);

                // PreviewItems is read after the await, so it holds the list just loaded for this
                // folder; an empty folder opens nothing and leaves the previous page in place.
                var firstItem = _viewModel.PreviewItems
                    .FirstOrDefault();

                if (firstItem != null)
                {
                    await OpenPreviewItemAsync(firstItem);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("FolderTreeItem_Selected failed: " + ex.Message);
            }
        }


        /// <summary>
        /// Shared by grid selection, folder selection and the startup path. The view model loads
        /// the item first; then the message is reopened from the PST file on disk by its EntryId
        /// and rendered into the browser. Each early return leaves the current page as it is.
        /// </summary>
        private async Task OpenPreviewItemAsync(PstPreviewItem selectedItem)
        {
            try
            {
                // Support both selected DataGrid item and auto-opened item.
                if (selectedItem == null)
                    return;

                // The view model call runs before any of the checks below, so it still happens
                // when the HTML preview is skipped.
                await _viewModel.LoadSelectedMailAsync(selectedItem);

                // Collect PST file path of currently selected PST/Folder.
                if (_viewModel.SelectedFolder == null)
                    return;

                // The PST path comes from the selected folder, not from the item itself; a blank
                // path or a file that no longer exists ends the preview without a message.
                var pstFilePath = _viewModel.SelectedFolder.PstPath;

                if (string.IsNullOrWhiteSpace(pstFilePath) || !File.Exists(pstFilePath))
                    return;

                if (string.IsNullOrWhiteSpace(selectedItem.EntryId))
                    return;

                var previewBrowser = GetMailPreviewBrowser();

                if (previewBrowser == null)
                    return;

                // Deletes the previous preview's attachment folder and HTML file before anything
                // new is saved. If this ran after the page was built, it would remove the files
                // the new attachment links point to.
                CleanupPreviewAttachments();

                MapiMessage message;
                // The storage is opened for this one message and disposed once the message has
                // been extracted, so the PST file is not held open between previews.
                using (var personalStorage = PersonalStorage.FromFile(pstFilePath))
                {
                    message = personalStorage.ExtractMessage(selectedItem.EntryId);
                }

                // Failures inside the builder come back as an error page rather than as an
                // exception.
                var html = BuildAsposeOutlookPreview(message);

                NavigateBrowserToHtml(previewBrowser, html);
            }
            catch (Exception ex)
            {
                // Any failure, such as a PST that cannot be opened or an EntryId it does not
                // contain, replaces the page with an error page that carries the exception text. A
                // failure while showing that page is only logged.
                CLogger.GetObject().WriteLog("OpenPreviewItemAsync failed: " + ex);

                try
                {
                    var previewBrowser = GetMailPreviewBrowser();

                    if (previewBrowser != null)
                        NavigateBrowserToHtml(previewBrowser, BuildPreviewErrorHtml(ex.Message));
                }
                catch (Exception browserEx)
                {
                    CLogger.GetObject().WriteLog("OpenPreviewItemAsync browser error: " + browserEx);
                }
            }
        }
        
        /// <summary>
        /// Runs after FolderTree changes: loads the items of the first root node, selects the first
        /// item in the grid and previews it. It returns without a message when there is no tree or
        /// the first node has no items.
        /// </summary>
        private async Task OpenInitialPstPreviewAsync()
        {
            try
            {
                if (_viewModel.FolderTree == null || _viewModel.FolderTree.Count == 0)
                    return;

                var firstPstNode = _viewModel.FolderTree.FirstOrDefault();

                if (firstPstNode == null)
                    return;

                // Loads the items of the root node itself; its child folders are not searched
                // here.
                await _viewModel.LoadFolderItemsAsync(firstPstNode);

                if (_viewModel.PreviewItems == null || _viewModel.PreviewItems.Count == 0)
                    return;

                var firstItem = _viewModel.PreviewItems.FirstOrDefault();

                if (firstItem == null)
                    return;

                // Grid selection is queued at Loaded priority, so it runs after pending layout and
                // binding work for the newly loaded items. A failure here is logged and does not
                // stop the preview below.
                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        if (FindName("PreviewDataGrid") is DataGrid previewDataGrid)
                        {
                            previewDataGrid.SelectedItem = firstItem;
                            previewDataGrid.ScrollIntoView(firstItem);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog("Initial PreviewDataGrid selection failed: " + ex.Message);
                    }
                }, System.Windows.Threading.DispatcherPriority.Loaded);

                // Called once the queued selection has run, whether or not the grid was found.
                await OpenPreviewItemAsync(firstItem);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("OpenInitialPstPreviewAsync failed: " + ex);
            }
        }


        private PstFolderNode FindFirstPreviewFolder(
            PstFolderNode node)
        {
            try
            {
                if (node == null)
                    return null;

                // Preferred startup folder
                var inbox =
                    FindFolderByName(node, "Inbox");

                if (inbox != null)
                    return inbox;

                // Recursive child search
                foreach (var child in node.Children)
                {
                    var result =
                        FindFirstPreviewFolder(child);

                    if (result != null)
                        return result;
                }

                return null;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "FindFirstPreviewFolder failed: " +
                    ex);

                return null;
            }
        }

        private PstFolderNode FindFolderByName(
    PstFolderNode node,
    string folderName)
        {
            try
            {
                if (node == null)
                    return null;

                if (string.Equals(
                        node.Name,
                        folderName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return node;
                }

                foreach (var child in node.Children)
                {
                    var match =
                        FindFolderByName(
                            child,
                            folderName);

                    if (match != null)
                        return match;
                }

                return null;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "FindFolderByName failed: " +
                    ex);

                return null;
            }
        }


        /// <summary>
        /// Fires for any selection change in the item grid, including the one set in code at
        /// startup; a cleared selection or a row that is not a PstPreviewItem is ignored.
        /// </summary>
        private async void PreviewDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is not DataGrid dataGrid)
                    return;

                if (dataGrid.SelectedItem is not PstPreviewItem selectedItem)
                    return;

                await OpenPreviewItemAsync(selectedItem);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("PreviewDataGrid_SelectionChanged failed: " + ex);
            }
        }


        /// <summary>
        /// Looks the browser up by its XAML name each time. Null means the element is missing or is
        /// not a WebBrowser, and every caller then skips the browser step.
        /// </summary>
        private WebBrowser GetMailPreviewBrowser()
        {
            try
            {
                return FindName("MailPreviewBrowser") as WebBrowser;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Assembles the whole preview document as one string: fixed styles, one script function,
        /// then header, separator, calendar or contact card, body, and an empty container for image
        /// attachments. A null message gives a blank page and any exception gives an error page, so
        /// the caller always has HTML to show.
        /// </summary>
        private string BuildAsposeOutlookPreview(MapiMessage message)
        {
            try
            {
                if (message == null)
                    return BuildEmptyMailHtml();

                var html = new StringBuilder();

                html.Append("<!DOCTYPE html>\r\n");
                // This mark-of-the-web comment makes the WebBrowser control treat the local temp
                // file as Internet-zone content, so the script below can run instead of being
                // blocked as active content in a local file.
                html.Append("<!-- saved from url=(0014)about:internet -->\r\n");
                html.Append("<html>");
                html.Append("<head>");
                html.Append("<meta charset=\"utf-8\">");
                // Without this, the WebBrowser control renders in an old document mode that lacks
                // rules used below, such as flex layout.
                html.Append("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">");
                html.Append("<style>");

                // Padding and borders count inside each element's width, so the 100%-wide blocks
                // below keep their padding without overflowing the pane.
                html.Append("*{box-sizing:border-box;}");

                html.Append("html,body{");
                html.Append("margin:0;");
                html.Append("padding:0;");
                html.Append("width:100%;");
                html.Append("min-height:100%;");
                html.Append("background:#ffffff;");
                html.Append("}");

                html.Append("body{");
                html.Append("font-family:'Segoe UI',Arial,sans-serif;");
                html.Append("font-size:13px;");
                html.Append("color:#202020;");
                // Long unbroken strings in mail text wrap instead of forcing a horizontal scroll
                // bar.
                html.Append("word-wrap:break-word;");
                html.Append("overflow-wrap:anywhere;");
                html.Append("}");

                html.Append(".mail-container{");
                html.Append("width:100%;");
                html.Append("background:#ffffff;");
                html.Append("}");

                html.Append(".mail-header{");
                html.Append("padding:18px 20px 12px 20px;");
                html.Append("background:#ffffff;");
                html.Append("}");

                html.Append(".subject{");
                html.Append("font-size:20px;");
                html.Append("font-weight:600;");
                html.Append("color:#202020;");
                html.Append("margin-bottom:12px;");
                html.Append("line-height:1.35;");
                html.Append("word-break:break-word;");
                html.Append("}");

                html.Append(".header-row{");
                html.Append("display:flex;");
                html.Append("margin:4px 0;");
                html.Append("line-height:1.45;");
                html.Append("}");

                // A fixed 60px label column keeps the From, To, Cc, Bcc and Date values aligned,
                // while .header-value takes the remaining width.
                html.Append(".header-label{");
                html.Append("width:60px;");
                html.Append("min-width:60px;");
                html.Append("font-weight:600;");
                html.Append("color:#666666;");
                html.Append("}");

                html.Append(".header-value{");
                html.Append("flex:1;");
                html.Append("color:#202020;");
                html.Append("word-break:break-word;");
                html.Append("overflow-wrap:anywhere;");
                html.Append("}");

                html.Append(".separator{");
                html.Append("height:1px;");
                html.Append("background:#dddddd;");
                html.Append("margin:0;");
                html.Append("}");

                // Attachment chips wrap onto new lines when they do not fit in one row.
                html.Append(".attachments{");
                html.Append("display:flex;");
                html.Append("flex-wrap:wrap;");
                html.Append("gap:7px;");
                html.Append("margin-top:12px;");
                html.Append("}");

                html.Append(".attachment{");
                html.Append("display:inline-block;");
                html.Append("padding:7px 11px;");
                html.Append("border:1px solid #d5d5d5;");
                html.Append("border-radius:8px;");
                html.Append("background:#fafafa;");
                html.Append("color:#0078d4;");
                html.Append("text-decoration:none;");
                html.Append("font-size:12px;");
                html.Append("cursor:pointer;");
                html.Append("}");

                html.Append(".attachment:hover{");
                html.Append("background:#eef6fc;");
                html.Append("}");

                html.Append(".mail-body{");
                html.Append("padding:18px 20px 40px 20px;");
                html.Append("background:#ffffff;");
                html.Append("font-size:13px;");
                html.Append("line-height:1.55;");
                html.Append("word-wrap:break-word;");
                html.Append("overflow-wrap:anywhere;");
                html.Append("}");

                // !important overrides width and height set inline on the mail's own image tags,
                // so large images shrink to the pane width and keep their aspect ratio.
                html.Append(".mail-body img{");
                html.Append("max-width:100% !important;");
                html.Append("height:auto !important;");
                html.Append("}");

                // Mail tables are limited to the pane width, and the cell rule below lets long
                // words inside them break.
                html.Append(".mail-body table{");
                html.Append("max-width:100%;");
                html.Append("border-collapse:collapse;");
                html.Append("}");

                html.Append(".mail-body td,.mail-body th{");
                html.Append("word-break:break-word;");
                html.Append("overflow-wrap:anywhere;");
                html.Append("}");

                html.Append(".mail-body a{");
                html.Append("color:#0078d4;");
                html.Append("text-decoration:underline;");
                html.Append("cursor:pointer;");
                html.Append("}");

                // Preformatted mail text keeps its line breaks but still wraps at the pane edge.
                html.Append(".mail-body pre{");
                html.Append("white-space:pre-wrap;");
                html.Append("word-break:break-word;");
                html.Append("}");

                html.Append(".mail-body blockquote{");
                html.Append("max-width:100%;");
                html.Append("overflow-wrap:anywhere;");
                html.Append("}");

                // The calendar and contact cards share the same box style; only their inner
                // padding differs.
                html.Append(".calendar-card{");
                html.Append("margin:30px 20px 18px 20px;");
                html.Append("padding:15px;");
                html.Append("border:1px solid #dddddd;");
                html.Append("border-radius:0px;");
                html.Append("background:#fafafa;");
                html.Append("}");

                html.Append(".calendar-row{");
                html.Append("margin:7px 0;");
                html.Append("}");

                html.Append(".calendar-label{");
                html.Append("font-weight:600;");
                html.Append("color:#666666;");
                html.Append("}");

                html.Append(".contact-card{");
                html.Append("margin:30px 20px 18px 20px;");
                html.Append("padding:18px;");
                html.Append("border:1px solid #dddddd;");
                html.Append("border-radius:0px;");
                html.Append("background:#fafafa;");
                html.Append("}");

                html.Append(".contact-row{");
                html.Append("margin:7px 0;");
                html.Append("}");

                html.Append(".attachment-preview-container{");
                html.Append("width:100%;");
                html.Append("background:#ffffff;");
                html.Append("}");

                html.Append(".attachment-preview{");
                html.Append("margin:0 20px 25px 20px;");
                html.Append("padding:15px;");
                html.Append("border-top:1px solid #dddddd;");
                html.Append("background:#ffffff;");
                html.Append("}");

                html.Append(".attachment-preview-title{");
                html.Append("font-size:14px;");
                html.Append("font-weight:600;");
                html.Append("color:#555555;");
                html.Append("margin-bottom:12px;");
                html.Append("}");

                // overflow:auto lets the image box scroll when its content is wider than the pane.
                html.Append(".attachment-preview-image{");
                html.Append("padding:10px;");
                html.Append("background:#fafafa;");
                html.Append("border:1px solid #dddddd;");
                html.Append("text-align:left;");
                html.Append("overflow:auto;");
                html.Append("}");

                html.Append(".attachment-preview-image img{");
                html.Append("max-width:100%;");
                html.Append("height:auto;");
                html.Append("display:block;");
                html.Append("}");


                html.Append("</style>");
                html.Append("<script>");

                // Called from C# through InvokeScript in ShowImageAttachment with a data URI and a
                // file name. It empties the container first, so only the most recently clicked
                // image is shown.
                html.Append("function appendAttachmentImage(dataUri, fileName) {");
                html.Append("var container = document.getElementById('attachment-preview-container');");
                html.Append("if (!container) return;");

                html.Append("container.innerHTML = '';");

                html.Append("var wrapper = document.createElement('div');");
                html.Append("wrapper.className = 'attachment-preview';");

                html.Append("if (fileName && fileName.trim() !== '') {");
                html.Append("var title = document.createElement('div');");
                html.Append("title.className = 'attachment-preview-title';");
                // innerText inserts the file name as text, so characters such as angle brackets in
                // it are not parsed as markup.
                html.Append("title.innerText = 'Attachment Preview: ' + fileName;");
                html.Append("wrapper.appendChild(title);");
                html.Append("}");

                html.Append("var imageContainer = document.createElement('div');");
                html.Append("imageContainer.className = 'attachment-preview-image';");

                html.Append("var image = document.createElement('img');");
                html.Append("image.src = dataUri;");
                html.Append("image.alt = fileName || '';");

                html.Append("imageContainer.appendChild(image);");
                html.Append("wrapper.appendChild(imageContainer);");

                html.Append("container.appendChild(wrapper);");

                // Scrolls the new preview into view, because the container sits below the whole
                // mail body.
                html.Append("wrapper.scrollIntoView({behavior:'smooth',block:'nearest'});");

                html.Append("}");

                html.Append("</script>");



                html.Append("</head>");

                html.Append("<body>");

                html.Append("<div class=\"mail-container\">");
                // The header, card and body builders each return an empty string on failure, so a
                // failing part drops only that part of the page.
                html.Append(BuildMessageHeader(message));
                html.Append("<div class=\"separator\"></div>");
                html.Append(BuildSpecialItemPreview(message));
                html.Append("<div class=\"mail-body\">");
                html.Append(GetBestMessageBody(message));
                html.Append("</div>");
                // Left empty here; appendAttachmentImage fills it when an image attachment link is
                // clicked.
                html.Append("<div id=\"attachment-preview-container\" class=\"attachment-preview-container\">");
                html.Append("</div>");
                html.Append("</div>");

                html.Append("</body>");
                html.Append("</html>");

                return html.ToString();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("BuildAsposeOutlookPreview failed: " + ex);
                return BuildPreviewErrorHtml(ex.Message);
            }
        }
		
		
		
		/// <summary>
		/// Shows an image attachment inside the current page instead of opening an external
		/// program. It reads the saved file, turns it into a data URI and passes it to
		/// appendAttachmentImage. A missing or empty file or a missing browser ends without any
		/// change, and errors are only logged.
		/// </summary>
		private void ShowImageAttachment(string filePath)
		{ 
			try
			{ 
				// The path arrives from MailPreviewBrowser_Navigating after that handler's folder
				// check.
				if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
					return;

				// The whole file is read into memory; a zero-length file ends here.
				byte[] fileBytes = File.ReadAllBytes(filePath);
				if (fileBytes.Length == 0)
					return;

				string extension =
					Path.GetExtension(filePath).ToLowerInvariant();

				string imageBase64;
				string mimeType;

				// WebP is decoded with Aspose.Imaging and re-encoded as PNG, so the data URI
				// carries PNG bytes and is labelled image/png to match.
				if (extension == ".webp")
				{
					using (var inputStream =
							new MemoryStream(fileBytes))
					using (var webpImage =
							Aspose.Imaging.Image.Load(inputStream))
					using (var pngStream = new MemoryStream())
					{
						webpImage.Save(pngStream, new PngOptions());

						imageBase64 =
							Convert.ToBase64String(
								pngStream.ToArray());

						mimeType = "image/png";
					}
				}
				else
				{
					imageBase64 =
						Convert.ToBase64String(fileBytes);

					// Maps the lowercased extension, so a file ending in .JPG gets image/jpeg; any
					// extension outside this list gets application/octet-stream.
					mimeType = extension switch
					{
						".jpg" => "image/jpeg",
						".jpeg" => "image/jpeg",
						".png" => "image/png",
						".gif" => "image/gif",
						".bmp" => "image/bmp",
						".tif" => "image/tiff",
						".tiff" => "image/tiff",
						_ => "application/octet-stream"
					};
				}

				string dataUri =
					$"data:{mimeType};base64,{imageBase64}";

				string fileName =
					Path.GetFileName(filePath) ?? string.Empty;

				var browser = GetMailPreviewBrowser();

				if (browser == null)
					return;

				// InvokeScript needs the loaded page to define appendAttachmentImage; this method
				// is reached through a link click inside such a page.
				browser.InvokeScript(
					"appendAttachmentImage",
					dataUri,
					fileName);
			}
			catch (Exception ex)
			{
				CLogger.GetObject().WriteLog(
					"ShowImageAttachment failed: " +
					ex);
			}
		}
        
		
		

        /// <summary>
        /// Builds the header block with the subject, address rows, date and attachment links;
        /// BuildHeaderRow leaves out rows with empty values. On any exception the whole header is
        /// dropped and the error is logged.
        /// </summary>
        private string BuildMessageHeader(MapiMessage message)
        {
            try
            {
                var html = new StringBuilder();

                html.Append("<div class=\"mail-header\">");

                html.Append("<div class=\"subject\">");
                // The subject is encoded as plain text; unlike the address rows, it is not scanned
                // for email addresses.
                html.Append(HtmlEncode(message.Subject));
                html.Append("</div>");

                html.Append(BuildHeaderRow("From:", BuildSenderTextForPreview(message)));
                html.Append(BuildHeaderRow("To:", message.DisplayTo));
                html.Append(BuildHeaderRow("Cc:", message.DisplayCc));
                html.Append(BuildHeaderRow("Bcc:", message.DisplayBcc));

                // DeliveryTime is used first. When it equals DateTime.MinValue or MaxValue it is
                // treated as unset and ClientSubmitTime is tried; if that is unset too, the Date
                // row is left out.
                var messageDate = message.DeliveryTime;

                if (messageDate == DateTime.MinValue || messageDate == DateTime.MaxValue)
                    messageDate = message.ClientSubmitTime;

                if (messageDate != DateTime.MinValue && messageDate != DateTime.MaxValue)
                {
                    // Converted to local time and shown as day/month/year with a 24-hour clock and
                    // seconds.
                    html.Append(BuildHeaderRow("Date:", messageDate.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")));
                }

                // Building the links also saves each attachment to the preview temp folder, so
                // this step writes files even though it only returns HTML.
                var attachments = BuildAttachmentLinks(message);

                if (!string.IsNullOrWhiteSpace(attachments))
                {
                    html.Append("<div class=\"attachments\">");
                    html.Append(attachments);
                    html.Append("</div>");
                }

                html.Append("</div>");

                return html.ToString();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("BuildMessageHeader failed: " + ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// The label and the value are both escaped: the label through HtmlEncode, and the value
        /// inside ConvertAddressesToHtml, which also turns addresses into mailto links.
        /// </summary>
        private string BuildHeaderRow(string label, string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    return string.Empty;

                return "<div class=\"header-row\"><div class=\"header-label\">" +HtmlEncode(label) +
                       "</div><div class=\"header-value\">" +ConvertAddressesToHtml(value) +"</div></div>";
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return string.Empty;
            }
        }
		
		/// <summary>
		/// Returns the name followed by the address in angle brackets when both are present,
		/// otherwise whichever is not blank. SenderEmailAddress is read only when the SMTP address
		/// is null; a blank SMTP string is kept, so the result is then just the name.
		/// </summary>
		private string BuildSenderTextForPreview(MapiMessage message)
		{
			try
			{
				string name = message.SenderName ?? string.Empty;
				string email = message.SenderSmtpAddress ?? message.SenderEmailAddress ?? string.Empty;

				if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(email))
					return name + " <" + email + ">";

				if (!string.IsNullOrWhiteSpace(name))
					return name;

				return email;
			}
			catch (Exception ex)
			{
				CLogger.GetObject().WriteLog(ex.ToString());
				return string.Empty;
			}
		}
        
		/// <summary>
		/// Encodes the whole value first and then links address-shaped text inside the encoded
		/// string, so angle brackets from BuildSenderTextForPreview appear as text. For name N and
		/// address A, the result is N, an encoded opening bracket, a mailto link for A, and an
		/// encoded closing bracket, because the ampersand and semicolon of the entities lie outside
		/// the address character class.
		/// </summary>
		private string ConvertAddressesToHtml(string value)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(value))
					return string.Empty;

				string encoded =
					HtmlEncode(value);

				// Matches a local part, an @, a domain, then a dot and at least two letters,
				// case-insensitively. None of the characters these classes allow changes under
				// HtmlEncode, so encoding the match again for the link leaves it unchanged.
				string emailPattern =
					@"([A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,})";

				string converted =
					Regex.Replace(
						encoded,
						emailPattern,
						match =>
						{
							string email = match.Value;

							return "<a href=\"mailto:" +
								   HtmlEncode(email) +
								   "\">" +
								   HtmlEncode(email) +
								   "</a>";
						},
						RegexOptions.IgnoreCase);

				return converted;
			}
			catch (Exception ex)
			{
				CLogger.GetObject().WriteLog(ex.ToString());
				// On failure the value is still escaped, only without links.
				return HtmlEncode(value);
			}
		}
     
        /// <summary>
        /// Builds one clickable chip for each attachment that is not inline. Each attachment is
        /// saved to the preview temp folder first, and its link carries the saved path in a
        /// pst-attachment URL that MailPreviewBrowser_Navigating intercepts. An attachment that
        /// throws is logged and one that cannot be saved is skipped; the others still get links.
        /// </summary>
        private string BuildAttachmentLinks(MapiMessage message)
        {
            try
            {
                if (message.Attachments == null || message.Attachments.Count == 0)
                    return string.Empty;

                var html = new StringBuilder();

                foreach (var attachment in message.Attachments)
                {
                    try
                    {
                        // An attachment counts as inline when IsInline is true or it has a
                        // non-blank Content-ID; either condition hides its chip.
                        var contentId =
                            attachment.GetPropertyString(
                                MapiPropertyTag.PR_ATTACH_CONTENT_ID);

                        // Hide inline/embedded images, but keep real attachments visible.
                        if (attachment.IsInline || !string.IsNullOrWhiteSpace(contentId))
                            continue;

                        var fileName = GetAttachmentFileName(attachment);

                        var tempFilePath = SavePreviewAttachment(attachment, fileName);

                        if (string.IsNullOrWhiteSpace(tempFilePath) || !File.Exists(tempFilePath))
                            continue;

                        // EscapeDataString also escapes the drive colon and the backslashes, so
                        // the whole path becomes one piece after the type; for example, a path
                        // starting with C:\ is sent as starting with C%3A%5C. The Navigating
                        // handler splits at the first slash and unescapes the rest.
                        var encodedFilePath = Uri.EscapeDataString(tempFilePath);

						var extension = Path.GetExtension(fileName).ToLowerInvariant();

						// The type is judged from the attachment's own file name. WebP counts as
						// an image because ShowImageAttachment converts it to PNG before display.
						bool isImage =
							extension == ".jpg" ||
							extension == ".jpeg" ||
							extension == ".png" ||
							extension == ".gif" ||
							extension == ".bmp" ||
							extension == ".webp" ||
							extension == ".tif" ||
							extension == ".tiff";

						var attachmentType =
							isImage
								? "image"
								: "file";
						
						html.Append("<a class=\"attachment\" href=\"pst-attachment://" + attachmentType + "/" + encodedFilePath +
							"\">");

                        html.Append("📎 ");
                        html.Append(HtmlEncode(fileName));
                        html.Append("</a>");
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog("Attachment preview failed: " + ex);
                    }
                }

                return html.ToString();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("BuildAttachmentLinks failed: " + ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Takes the first non-blank value from LongFileName, FileName and DisplayName, with
        /// Attachment as the last resort, then keeps only the last path part; a stored name of
        /// dir\report.txt becomes report.txt. A name ending in a separator yields an empty string,
        /// which SavePreviewAttachment replaces with Attachment.
        /// </summary>
        private string GetAttachmentFileName(MapiAttachment attachment)
        {
            try
            {
                var name = attachment.LongFileName;

                if (string.IsNullOrWhiteSpace(name))
                    name = attachment.FileName;

                if (string.IsNullOrWhiteSpace(name))
                    name = attachment.DisplayName;

                if (string.IsNullOrWhiteSpace(name))
                    name = "Attachment";

                return Path.GetFileName(name);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return "Attachment";
            }
        }

        /// <summary>
        /// Writes one attachment to disk and returns its full path. It returns an empty string for
        /// a null attachment, on any exception, or when no file exists after the save.
        /// </summary>
        private string SavePreviewAttachment(MapiAttachment attachment, string fileName)
        {
            try
            {
                if (attachment == null)
                    return string.Empty;

                // The folder is created on the first save after a cleanup, so every file of one
                // preview shares a single folder named by a new GUID in N format, which is 32 hex
                // digits without dashes.
                if (string.IsNullOrWhiteSpace(_previewTempFolder))
                {
                    _previewTempFolder = Path.Combine(Path.GetTempPath(), "IxsaTra" , "Preview" ,
                                                      Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(_previewTempFolder);
                }

                // Reduced to its last path part again, so the Combine below joins the folder with
                // a bare name.
                var safeFileName = Path.GetFileName(fileName);

                if (string.IsNullOrWhiteSpace(safeFileName))
                    safeFileName = "Attachment";

                // A fresh GUID prefix on each file stops two attachments with the same name from
                // overwriting each other; two files named image.png are saved as guid1_image.png
                // and guid2_image.png.
                var tempFilePath = Path.Combine(_previewTempFolder ,
                                              Guid.NewGuid().ToString("N") + "_" + safeFileName);

                attachment.Save(tempFilePath);

                if (!File.Exists(tempFilePath))
                    return string.Empty;

                return tempFilePath;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("SavePreviewAttachment failed: " + ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Converts the message to HTML with Aspose and returns the content of its body element.
        /// </summary>
        private string GetAsposeRenderedHtmlBody(MapiMessage message)
        {
            try
            {
                if (message == null)
                    return string.Empty;

                // Converts the MAPI message to a MailMessage, prefers UTF-8 for its text, and
                // saves it as HTML into memory; the stream is read back as UTF-8 to match.
                var mailMessage = message.ToMailMessage(new MailConversionOptions());

                mailMessage.PreferredTextEncoding = Encoding.UTF8;

                var htmlSaveOptions = new Aspose.Email.HtmlSaveOptions();

                htmlSaveOptions.ResourceRenderingMode =
                    Aspose.Email.ResourceRenderingMode.SaveToFile;

                using (var stream = new MemoryStream())
                {
                    mailMessage.Save(stream, htmlSaveOptions);

                    // The stream is rewound after the save; without this, ReadToEnd would start at
                    // the end and return an empty string.
                    stream.Position = 0;

                    using (var reader =
                           new StreamReader(stream, Encoding.UTF8))
                    {
                        // The token regex below removes everything from an opening angle bracket,
                        // literal or as &lt;, followed by /o=, /ou= or EX:, up to the nearest
                        // closing bracket, so text such as &lt;/o=Org/ou=Group&gt; disappears
                        // completely.
                        var fullHtml =
                            reader.ReadToEnd();

                        // Remove Exchange DN / X500 / internal routing tokens
                        // These appear as broken linked text in HTML email clients.
                        fullHtml =
                            Regex.Replace(
                                fullHtml,
                                @"(?:<|&lt;)\s*(?:/o=|/ou=|EX:).*?(?:>|&gt;)",
                                "",
                                RegexOptions.IgnoreCase);

                        // Lazy match from the opening body tag to the first closing one, with
                        // Singleline so the dot also crosses newlines. Only the inner content is
                        // returned, because the preview page supplies its own head and body.
                        // Without a body tag, the whole document is returned.
                        var bodyMatch =
                            Regex.Match(
                                fullHtml,
                                @"<body[^>]*>(.*?)</body>",
                                RegexOptions.IgnoreCase |
                                RegexOptions.Singleline);

                        if (bodyMatch.Success)
                        {
                            return bodyMatch.Groups[1].Value;
                        }

                        return fullHtml;
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "GetAsposeRenderedHtmlBody failed: " +
                    ex);

                // An empty string makes GetBestMessageBody fall back to the MAPI HTML body.
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the message body in this priority order:
        /// 1. Aspose converted HTML body
        /// 2. MAPI HTML body
        /// 3. Plain text body
        /// Plain text is the last fallback, not the preferred view.
        /// </summary>
        private string GetBestMessageBody(MapiMessage message)
        {
            try
            {
                if (message == null)
                    return string.Empty;

                // 1. Aspose converted HTML body
                var body = GetAsposeRenderedHtmlBody(message);

                // Both HTML paths run the same three steps in this order: sanitize, embed inline
                // images, then link bare URLs.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    body = _mailHtmlSanitizer.Sanitize(body);
                    body = ReplaceInlineImages(body, message);
                    body = MakeUrlsClickable(body);
                    return body;
                }

                // 2. Second fallback: original MAPI HTML body
                body = message.BodyHtml;

                // Reached when the Aspose conversion produced nothing or threw, which
                // GetAsposeRenderedHtmlBody reports as an empty string.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    body = _mailHtmlSanitizer.Sanitize(body);
                    body = ReplaceInlineImages(body, message);
                    body = MakeUrlsClickable(body);
                    return body;
                }

                // 3. Last fallback: plain text
                var plainText =
                    message.Body ?? string.Empty;

                if (string.IsNullOrWhiteSpace(plainText))
                    return string.Empty;

                // Plain text is encoded first and receives its break tags only afterwards, so the
                // inserted tags stay markup while a literal angle bracket in the mail is shown as
                // text.
                var safePlainText =
                    HtmlEncode(plainText);

                // CRLF is replaced before the single LF and CR, so each Windows line end becomes
                // one break; the text a, CRLF, b gives a, one break, b, not two breaks.
                safePlainText =
                    safePlainText.Replace("\r\n", "<br/>");

                safePlainText =
                    safePlainText.Replace("\n", "<br/>");

                safePlainText =
                    safePlainText.Replace("\r", "<br/>");

                return MakeUrlsClickable(safePlainText);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("GetBestMessageBody failed: " + ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Rewrites each image tag whose source points at an attachment of this message so that its
        /// source becomes a data URI holding the attachment's bytes. Already embedded images,
        /// unmatched sources and any tag that fails keep their original markup.
        /// </summary>
        private string ReplaceInlineImages(string html, MapiMessage message)
        {
            try
            {
                // Without attachments there is nothing to embed, so the HTML is returned
                // unchanged.
                if (string.IsNullOrWhiteSpace(html) || message == null || message.Attachments == null ||
                    message.Attachments.Count == 0)
                {
                    return html;
                }
                
                // Handles img tags where src comes before or after other attributes
                var imagePattern = "<img\\b([^>]*?)\\bsrc\\s*=\\s*(['\"])(.*?)\\2([^>]*)>";

                // Group 1 is everything before src, group 2 is the opening quote, group 3 is the
                // value up to the same quote through the backreference, and group 4 is the rest of
                // the tag. For a tag with alt="x" before src="cid:a", group 1 is the alt attribute
                // with its spaces, group 3 is cid:a and group 4 is empty. Unquoted src values do
                // not match and stay unchanged.
                return Regex.Replace(
                    html,
                    imagePattern,
                    match =>
                    {
                        try
                        {
                            string beforeSrc = match.Groups[1].Value;
                            string quote = match.Groups[2].Value;
                            string originalSrc = match.Groups[3].Value;
                            string afterSrc = match.Groups[4].Value;

                            // The value is entity-decoded and trimmed before testing, so a source
                            // written with &amp; or padded with spaces still matches.
                            string decodedSrc = WebUtility.HtmlDecode(originalSrc).Trim();

                            // Already embedded image; no replacement needed.
                            if (decodedSrc.StartsWith(
                                    "data:image/",
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                return match.Value;
                            }

                            MapiAttachment inlineAttachment =
                                FindInlineAttachment(message, decodedSrc);

                            // A source that matches no attachment, such as an external http image,
                            // stays as it is.
                            if (inlineAttachment == null)
                                return match.Value;

                            // Bytes come from BinaryData when it can be read and is not empty;
                            // otherwise the attachment is saved to the preview folder and read
                            // back from disk.
                            byte[] imageData = null;

                            try
                            {
                                if (inlineAttachment.BinaryData != null && inlineAttachment.BinaryData.Length > 0)
                                {
                                    imageData = inlineAttachment.BinaryData;
                                }
                            }
                            catch
                            {
                                // Fallback below uses SavePreviewAttachment.
                            }

                            if (imageData == null || imageData.Length == 0)
                            {
                                var fileName =
                                    GetAttachmentFileName(inlineAttachment);

                                var savedFilePath =
                                    SavePreviewAttachment(
                                        inlineAttachment,
                                        fileName);

                                if (!string.IsNullOrWhiteSpace(savedFilePath) && File.Exists(savedFilePath))
                                {
                                    imageData =
                                        File.ReadAllBytes(savedFilePath);
                                }
                            }

                            // If neither way produced any bytes, the original tag is kept.
                            if (imageData == null || imageData.Length == 0)
                                return match.Value;

                            // The MIME type comes from the attachment's file name, not from the
                            // src value; an extension GetMimeType does not list gives
                            // application/octet-stream.
                            var sourceFileName =
                                GetAttachmentFileName(inlineAttachment);

                            var extension =
                                Path.GetExtension(sourceFileName)
                                    .ToLowerInvariant();

                            var mimeType =
                                GetMimeType(extension);

                            var convertedData = imageData;

                            // WebP bytes go through ConvertWebPToPng and are labelled image/png.
                            if (extension == ".webp")
                            {
                                convertedData =
                                    ConvertWebPToPng(imageData);

                                mimeType = "image/png";
                            }

                            var replacementSrc =
                                "data:" +
                                mimeType +
                                ";base64," +
                                Convert.ToBase64String(convertedData);

                            // Preserve existing quote type and all attributes.
                            return "<img" +
                                   beforeSrc +
                                   "src=" +
                                   quote +
                                   replacementSrc +
                                   quote +
                                   afterSrc +
                                   ">";
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "HTML image replacement failed: " +
                                ex);

                            return match.Value;
                        }
                    },
                    RegexOptions.IgnoreCase |
                    RegexOptions.Singleline);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("ReplaceInlineImages failed: " + ex);
                return html;
            }
        }
		
		
		
		

        /// <summary>
        /// Matches an image source against the message's attachments and returns the first one that
        /// fits, or null. Attachments are tried in order, and each one is checked by Content-ID,
        /// then Content-Location, then file name, so an earlier attachment that matches only by
        /// file name wins over a later one that matches by Content-ID. A failure on one attachment
        /// is logged and the search continues.
        /// </summary>
        private MapiAttachment FindInlineAttachment(MapiMessage message, string imageSource)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(imageSource) || message == null || message.Attachments == null)
                    return null;

                // Decoding here means the method also accepts a source still in entity form.
                string src = WebUtility.HtmlDecode(imageSource).Trim();

                // Remove common quotes and surrounding spaces.
                src = src.Trim('"', '\'', ' ');

                // Remove query string like:
                // logo.png?view=1&session=xyz
                string cleanSrc = src;

                // Everything from the first question mark on is dropped for the path-based rules;
                // src itself keeps its query for the Content-ID check and the exact
                // Content-Location check.
                int queryIndex = cleanSrc.IndexOf('?');

                if (queryIndex >= 0)
                {
                    cleanSrc = cleanSrc.Substring(0, queryIndex);
                }

                // Get only file name from URL/path.
                string srcFileName = string.Empty;

                try
                {
                    // An absolute URI takes its file name from LocalPath, so an http source whose
                    // path ends in /img/logo.png gives logo.png; a relative one such as
                    // images/logo.png goes straight to GetFileName. If either step throws, the
                    // plain GetFileName result is used.
                    if (Uri.TryCreate(
                        cleanSrc,
                        UriKind.Absolute,
                        out Uri sourceUri))
                    {
                        srcFileName = Path.GetFileName(sourceUri.LocalPath);
                    }
                    else
                    {
                        srcFileName = Path.GetFileName(cleanSrc);
                    }
                }
                catch
                {
                    srcFileName = Path.GetFileName(cleanSrc);
                }

                foreach (MapiAttachment attachment in message.Attachments)
                {
                    try
                    {
                        string contentId =
                            attachment.GetPropertyString(
                                MapiPropertyTag.PR_ATTACH_CONTENT_ID);

                        string contentLocation =
                            attachment.GetPropertyString(
                                MapiPropertyTag.PR_ATTACH_CONTENT_LOCATION);

                        string fileName =
                            GetAttachmentFileName(attachment);

                        // Match Content-ID
                        // Example HTML: src="cid:image001.png@01D..."
                        // Example property: image001.png@01D...
                        if (!string.IsNullOrWhiteSpace(contentId))
                        {
                            // The Content-ID and the source both lose their angle brackets, and
                            // the source also loses a leading cid:, so a source written with or
                            // without cid: and with or without brackets matches the same property.
                            string cid = contentId.Trim();

                            cid = cid.Trim('<', '>');

                            string imageCid = src;

                            if (imageCid.StartsWith(
                                "cid:",
                                StringComparison.OrdinalIgnoreCase))
                            {
                                imageCid = imageCid.Substring(4);
                            }

                            imageCid = imageCid.Trim('<', '>');

                            if (string.Equals(
                                imageCid,
                                cid,
                                StringComparison.OrdinalIgnoreCase))
                            {
                                return attachment;
                            }
                        }

                        // Match Content-Location
                        if (!string.IsNullOrWhiteSpace(contentLocation))
                        {
                            // Content-Location is compared three ways: with the full source, with
                            // the source without its query, and by file name alone.
                            if (string.Equals(
                                src,
                                contentLocation,
                                StringComparison.OrdinalIgnoreCase))
                            {
                                return attachment;
                            }

                            if (string.Equals(
                                cleanSrc,
                                contentLocation,
                                StringComparison.OrdinalIgnoreCase))
                            {
                                return attachment;
                            }

                            string locationFileName =
                                Path.GetFileName(contentLocation);

                            if (!string.IsNullOrWhiteSpace(srcFileName) &&
                                !string.IsNullOrWhiteSpace(locationFileName) &&
                                string.Equals(
                                    srcFileName,
                                    locationFileName,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                return attachment;
                            }
                        }

                        // Match actual attachment file name, even if path/query are present.
                        // Example:
                        // src="images/logo.png"
                        // attachment = logo.png
                        if (!string.IsNullOrWhiteSpace(fileName))
                        {
                            if (string.Equals(
                                srcFileName,
                                fileName,
                                StringComparison.OrdinalIgnoreCase))
                            {
                                return attachment;
                            }

                            // Extra fallback:
                            // src="folder/image001.png@01D..."
                            // attachment fileName = image001.png@01D...
                            string safeSrc = src.TrimStart('/', '\\');
                            string safeFileName = fileName.TrimStart('/', '\\');

                            // Leading slashes are trimmed from both values before the suffix test,
                            // so a source written as a rooted path still ends with the
                            // attachment's name.
                            if (safeSrc.EndsWith(safeFileName, StringComparison.OrdinalIgnoreCase))
                            {
                                return attachment;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog("FindInlineAttachment item failed: " + ex);
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("FindInlineAttachment failed: " + ex);
                return null;
            }
        }

   

        private string ReplaceImageSource(
            string html,
            string contentId,
            string contentLocation,
            string fileName,
            string dataUri)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(html) || string.IsNullOrWhiteSpace(dataUri))
                    return html;

                string pattern =
                    "(<img\\b[^>]*?\\bsrc\\s*=\\s*[\"'])([^\"']+)([\"'])";

                return Regex.Replace(
                    html,
                    pattern,
                    match =>
                    {
                        string currentSrc =
                            WebUtility.HtmlDecode(match.Groups[2].Value).Trim();

                        bool matchFound = false;

                        if (!string.IsNullOrWhiteSpace(contentId))
                        {
                            string plainCidSource =
                                "cid:" + contentId;

                            string bracketedCidSource =
                                "cid:<" + contentId + ">";

                            if (string.Equals(currentSrc, plainCidSource, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(currentSrc, bracketedCidSource, StringComparison.OrdinalIgnoreCase))
                            {
                                matchFound = true;
                            }
                        }

                        if (!matchFound &&
                            !string.IsNullOrWhiteSpace(contentLocation) &&
                            string.Equals(currentSrc, contentLocation, StringComparison.OrdinalIgnoreCase))
                        {
                            matchFound = true;
                        }

                        if (!matchFound &&
                            !string.IsNullOrWhiteSpace(fileName) &&
                            string.Equals(Path.GetFileName(currentSrc), fileName, StringComparison.OrdinalIgnoreCase))
                        {
                            matchFound = true;
                        }

                        if (!matchFound)
                            return match.Value;

                        return match.Groups[1].Value + dataUri + match.Groups[3].Value;
                    },
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("ReplaceImageSource failed: " + ex);
                return html;
            }
        }

      
        /// <summary>
        /// Decodes any format Aspose.Imaging can load and returns PNG bytes; on failure the input
        /// array is returned as it was.
        /// </summary>
        private byte[] ConvertWebPToPng(byte[] webpData)
        {
            try
            {
                using (var input = new MemoryStream(webpData))
                using (var image = Aspose.Imaging.Image.Load(input))
                using (var output = new MemoryStream())
                {
                    image.Save(output, new PngOptions());

                    return output.ToArray();
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("ConvertWebPToPng failed: " + ex);
                return webpData;
            }
        }

        /// <summary>
        /// Turns bare http and https URLs in HTML or in encoded text into links. The first
        /// alternative matches whole anchors, style blocks and single tags, which are copied back
        /// untouched; only a match of the second alternative is rewritten.
        /// </summary>
        private string MakeUrlsClickable(string html)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(html))
                    return html;

                // Tags (with their attributes), style blocks and existing links are matched first
                // and kept as they are, so only URLs in the text become links.
                var urlPattern = @"(<a\b.*?</a>|<style\b.*?</style>|<[^>]*>)|(?<![""'>=])(https?://[^\s<""']+)";

                // The lookbehind skips a URL that follows a quote, an equals sign or a closing
                // angle bracket. The URL runs until whitespace, an opening angle bracket or a
                // quote, and the trailing characters . , ; : ) ] } are trimmed from the link.
                return Regex.Replace(
                    html,
                    urlPattern,
                    match =>
                    {
                        if (match.Groups[1].Success)
                            return match.Value;

                        // The text is HTML, so an entity such as &amp; is decoded before the URL is
                        // encoded once for the link.
                        var cleanUrl = WebUtility.HtmlDecode(match.Value).TrimEnd('.', ',', ';', ':', ')', ']', '}');

                        if (string.IsNullOrWhiteSpace(cleanUrl))
                            return match.Value;

                        return "<a href=\"" + HtmlEncode(cleanUrl) + "\">" +HtmlEncode(cleanUrl) + "</a>";
                    },
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return html;
            }
        }

        /// <summary>
        /// Case-insensitive lookup from an extension, including its dot, to an image MIME type; a
        /// blank or unknown extension gives application/octet-stream.
        /// </summary>
        private string GetMimeType(string extension)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(extension))
                    return "application/octet-stream";

                switch (extension.ToLowerInvariant())
                {
                    case ".jpg":
                        return "image/jpeg";
                    case ".jpeg":
                        return "image/jpeg";
                    case ".png":
                        return "image/png";
                    case ".gif":
                        return "image/gif";
                    case ".bmp":
                        return "image/bmp";
                    case ".webp":
                        return "image/webp";
                    case ".svg":
                        return "image/svg+xml";
                    case ".tif":
                        return "image/tiff";
                    case ".tiff":
                        return "image/tiff";
                    case ".ico":
                        return "image/x-icon";
                    default:
                        return "application/octet-stream";
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("GetMimeType failed: " + ex);
                return "application/octet-stream";
            }
        }

      
        /// <summary>
        /// Adds a card only for calendar and contact items; for any other item type it adds
        /// nothing, and the page shows just the header and body.
        /// </summary>
        private string BuildSpecialItemPreview(MapiMessage message)
        {
            try
            {
                if (message.SupportedType == MapiItemType.Calendar)
                    return BuildCalendarPreview(message);

                if (message.SupportedType == MapiItemType.Contact)
                    return BuildContactPreview(message);

                return string.Empty;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("BuildSpecialItemPreview failed: " + ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Renders start, end, location, organizer, attendees and the appointment body in one card,
        /// leaving out rows with empty values. If the item cannot be converted to a MapiCalendar,
        /// the exception is caught and no card is shown. The page builder still appends the regular
        /// mail body after the card.
        /// </summary>
        private string BuildCalendarPreview(MapiMessage message)
        {
            try
            {
                var appointment = (MapiCalendar)message.ToMapiMessageItem();

                var html = new StringBuilder();

                html.Append("<div class=\"calendar-card\">");

                html.Append(BuildSpecialRow("Start", FormatDate(appointment.StartDate)));
                html.Append(BuildSpecialRow("End", FormatDate(appointment.EndDate)));
                html.Append(BuildSpecialRow("Location", appointment.Location));
                // The organizer text leaves out Exchange-style addresses; see
                // GetElectronicAddressText.
                html.Append(BuildSpecialRow("Organizer", GetElectronicAddressText(appointment.Organizer)));

                if (appointment.Attendees != null && appointment.Attendees.AppointmentRecipients != null)
                {
                    var attendees = new List<string>();

                    foreach (var recipient in appointment.Attendees.AppointmentRecipients)
                    {
                        try
                        {
                            // Each attendee is shown by display name, or by address when the name
                            // is blank. Attendees with neither are left out, and a recipient that
                            // throws is logged and skipped.
                            var attendeeText = recipient.DisplayName;

                            if (string.IsNullOrWhiteSpace(attendeeText))
                                attendeeText = recipient.EmailAddress;

                            if (!string.IsNullOrWhiteSpace(attendeeText))
                                attendees.Add(attendeeText);
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(ex.ToString());
                        }
                    }

                    if (attendees.Count > 0)
                    {
                        // Joined with a semicolon and a space, so attendees A, B and C give A; B;
                        // C, which BuildSpecialRow encodes as one value.
                        html.Append(BuildSpecialRow(
                            "Attendees",
                            string.Join("; ", attendees)));
                    }
                }

                var bodyHtml = appointment.BodyHtml;

                // An HTML body gets inline images and clickable URLs. A plain body is encoded and
                // its line ends are turned into break tags, with CRLF replaced before LF so each
                // line end gives one break.
                if (!string.IsNullOrWhiteSpace(bodyHtml))
                {
                    bodyHtml = ReplaceInlineImages(bodyHtml, message);
                    bodyHtml = MakeUrlsClickable(bodyHtml);
                }
                else
                {
                    bodyHtml =
                        HtmlEncode(appointment.Body);

                    bodyHtml = bodyHtml.Replace("\r\n", "<br/>");
                    bodyHtml = bodyHtml.Replace("\n", "<br/>");
                }

                // A null body encodes to an empty string, which adds no body section.
                if (!string.IsNullOrWhiteSpace(bodyHtml))
                {
                    html.Append("<div style=\"margin-top:15px;padding-top:15px;border-top:1px solid #ddd;\">");
                    html.Append(bodyHtml);
                    html.Append("</div>");
                }

                html.Append("</div>");

                return html.ToString();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("BuildCalendarPreview failed: " + ex);
                return string.Empty;
            }
        }
		
		/// <summary>
		/// Formats an address for display but never shows an Exchange-style address, meaning one
		/// that contains /o= or /ou= or starts with EX:. With display name N and such an address,
		/// the result is N; with no display name it is empty, so BuildSpecialRow drops the row. A
		/// normal address with name N gives N followed by the address in angle brackets.
		/// </summary>
		private string GetElectronicAddressText(MapiElectronicAddress address)
		{
			try
			{
				if (address == null)
					return string.Empty;

				string email = address.EmailAddress;
				string displayName = address.DisplayName;

				bool hasExchangeDn =
					!string.IsNullOrWhiteSpace(email) &&
					(email.Contains("/o=", StringComparison.OrdinalIgnoreCase) ||
					 email.Contains("/ou=", StringComparison.OrdinalIgnoreCase) ||
					 email.StartsWith("EX:", StringComparison.OrdinalIgnoreCase));

				if (!string.IsNullOrWhiteSpace(displayName) &&
					!string.IsNullOrWhiteSpace(email) &&
					!hasExchangeDn)
				{
					return displayName + " <" + email + ">";
				}

				if (!string.IsNullOrWhiteSpace(displayName))
					return displayName;

				if (hasExchangeDn)
					return string.Empty;

				return email ?? string.Empty;
			}
			catch (Exception ex)
			{
				CLogger.GetObject().WriteLog(ex.ToString());
				return string.Empty;
			}
		}

        /// <summary>
        /// Lists up to three email addresses of a contact as mailto links; no other contact fields
        /// are shown. If the conversion to MapiContact fails, the card is left out.
        /// </summary>
        private string BuildContactPreview(MapiMessage message)
        {
            try
            {
                var contact = (MapiContact)message.ToMapiMessageItem();

                var html = new StringBuilder();

                html.Append("<div class=\"contact-card\">");

                if (contact.ElectronicAddresses != null)
                {
                    // Email1 to Email3 are tried in order, and AddContactEmail skips any that is
                    // null or blank, so a contact with no addresses still produces an empty card.
                    AddContactEmail(html, "Email", contact.ElectronicAddresses.Email1);
                    AddContactEmail(html, "Email 2", contact.ElectronicAddresses.Email2);
                    AddContactEmail(html, "Email 3", contact.ElectronicAddresses.Email3);
                }


                html.Append("</div>");

                return html.ToString();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("BuildContactPreview failed: " + ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Appends one labelled mailto row and reuses the calendar-label class for the label's
        /// style. The address is encoded in both the href and the link text.
        /// </summary>
        private void AddContactEmail(StringBuilder html, string label, MapiContactElectronicAddress address)
        {
            try
            {
                if (address == null)
                    return;

                if (string.IsNullOrWhiteSpace(address.EmailAddress))
                    return;

                var email = address.EmailAddress;

                html.Append("<div class=\"contact-row\">");

                html.Append("<span class=\"calendar-label\">");
                html.Append(HtmlEncode(label));
                html.Append(":</span> ");

                html.Append("<a href=\"mailto:" + HtmlEncode(email) + "\">");
                html.Append(HtmlEncode(email));
                html.Append("</a>");

                html.Append("</div>");
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// The label and the value are both encoded, and the value is not linked, unlike the header
        /// rows; a blank value produces no row.
        /// </summary>
        private string BuildSpecialRow(string label, string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    return string.Empty;

                return "<div class=\"calendar-row\"><span class=\"calendar-label\">" +HtmlEncode(label) + ":</span> " +HtmlEncode(value) +
                       "</div>";
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Unset dates, meaning MinValue or MaxValue, give an empty string so the row is skipped.
        /// Other dates are shown in local time on a 12-hour clock with AM/PM, unlike the 24-hour
        /// header date.
        /// </summary>
        private string FormatDate(DateTime date)
        {
            try
            {
                if (date == DateTime.MinValue || date == DateTime.MaxValue)
                    return string.Empty;

                return date.ToLocalTime().ToString("dd/MM/yyyy hh:mm tt");
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Intercepts navigations in the preview page. pst-attachment links open saved attachments,
        /// and http, https and mailto links go to the system's default handler. Anything else, such
        /// as the file URL of a new preview page, is allowed to load.
        /// </summary>
        private void MailPreviewBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            try
            {
                if (e.Uri == null)
                    return;

                string target = e.Uri.AbsoluteUri;


                if (target.StartsWith("pst-attachment://", StringComparison.OrdinalIgnoreCase))
                {
                    // Cancelled before parsing, so the browser never tries to load the custom
                    // scheme, even when the link is rejected below.
                    e.Cancel = true;

                    try
                    {
                        string raw = target.Substring("pst-attachment://".Length);

                        // The part before the first slash is the type written by
                        // BuildAttachmentLinks; a missing slash, or a slash at index 0 that leaves
                        // the type empty, ends handling.
                        int firstSlash = raw.IndexOf('/');

                        if (firstSlash <= 0)
                            return;

                        string attachmentType =
                            raw.Substring(0, firstSlash);

                        // The rest was escaped as one piece by EscapeDataString and is unescaped
                        // back into the saved file path.
                        string filePath =
                            Uri.UnescapeDataString(
                                raw.Substring(firstSlash + 1));

                        if (string.IsNullOrWhiteSpace(filePath))
                            return;

                        // Only files saved for the current preview may be opened.
                        if (string.IsNullOrWhiteSpace(_previewTempFolder) ||
                            !Path.GetFullPath(filePath).StartsWith(
                                Path.GetFullPath(_previewTempFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase))
                            return;

                        // The containment test above compares full paths and adds a trailing
                        // separator to the folder. This resolves .. segments first, and a sibling
                        // folder whose name only starts with the preview folder's name does not
                        // count as inside it. When there is no preview folder, every attachment
                        // link is refused.
                        if (!File.Exists(filePath))
                        {
                            MessageBox.Show(
                                "The attachment file is no longer available:\n\n" + filePath,
                                CToolDetails.ToolTitle,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);

                            return;
                        }
                        // Image links are shown inside the page; every other type is handed to the
                        // shell, which opens the file with its associated program.
                        if (string.Equals(
                                attachmentType,
                                "image",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            ShowImageAttachment(filePath);
                            return;
                        }

                        Process.Start(new ProcessStartInfo
                        {
                            FileName = filePath,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog("Unable to open attachment: " + ex);

                        // Errors while opening an attachment are logged and also shown to the
                        // user.
                        MessageBox.Show("Unable to open the attachment.\n\n" + ex.Message,CToolDetails.ToolTitle,
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    return;
                }

                if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                {
                    // External links are cancelled in the preview and opened through the shell
                    // instead, so the preview page stays where it is; a failure to start is only
                    // logged.
                    e.Cancel = true;

                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = target,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog("Unable to open link: " + ex);
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("MailPreviewBrowser_Navigating failed: " + ex);
            }
        }

        /// <summary>
        /// Resets the per-preview file state by deleting the attachment folder with its contents
        /// and then the current HTML page file. The folder field is cleared even when deletion
        /// fails, so the next SavePreviewAttachment creates a fresh folder. Called before each
        /// preview and when the window closes.
        /// </summary>
        private void CleanupPreviewAttachments()
        {
            try
            {
                _previewAttachmentFiles.Clear();

                if (!string.IsNullOrWhiteSpace(_previewTempFolder))
                {
                    try
                    {
                        if (Directory.Exists(_previewTempFolder))
                        {
                            Directory.Delete(_previewTempFolder, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.ToString());
                    }
                }

                _previewTempFolder = null;
                DeletePreviewHtmlFile();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("CleanupPreviewAttachments failed: " + ex);
            }
        }

        /// <summary>
        /// Deletes the recorded HTML page file, if any, and clears the field; on an exception the
        /// field keeps its value.
        /// </summary>
        private void DeletePreviewHtmlFile()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_previewHtmlFile) && File.Exists(_previewHtmlFile))
                    File.Delete(_previewHtmlFile);

                _previewHtmlFile = null;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("DeletePreviewHtmlFile failed: " + ex);
            }
        }

        /// <summary>
        /// A null value becomes an empty string instead of being passed on.
        /// </summary>
        private string HtmlEncode(string value)
        {
            try
            {
                return WebUtility.HtmlEncode(value ?? string.Empty);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Blank white page used when there is no message to show.
        /// </summary>
        private string BuildEmptyMailHtml()
        {
            try
            {
                return "<!DOCTYPE html>" + "<html><head><meta charset=\"utf-8\"></head><body style=\"margin:0;padding:20px;font-family:Segoe UI,Arial;background:white;color:#666;\">" + "</body></html>";
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// The exception text is encoded before it goes into the page.
        /// </summary>
        private string BuildPreviewErrorHtml(string message)
        {
            try
            {
                return "<!DOCTYPE html>" + "<html><head><meta charset=\"utf-8\"></head><body style=\"margin:0;padding:20px;font-family:Segoe UI,Arial;background:white;color:#c62828;word-break:break-word;\"><b>Unable to preview this item.</b><br/><br/>" + HtmlEncode(message) + "</body></html>";
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Reacts to two view model properties: a new FolderTree queues the automatic first
        /// preview, and a SelectedMailBody that becomes blank clears the preview to an empty page.
        /// Other properties are ignored.
        /// </summary>
        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                var vm = DataContext as MainViewModel;

                if (vm == null)
                    return;

                if (e.PropertyName == nameof(MainViewModel.FolderTree))
                {
                    // Queued at Background priority, so the first preview starts after pending
                    // higher-priority dispatcher work such as binding and rendering the new tree.
                    // The handler returns without awaiting it.
                    Dispatcher.InvokeAsync(async () =>
                    {
                        try
                        {
                            await OpenInitialPstPreviewAsync();
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog("Initial PST preview failed: " + ex);
                        }
                    }, System.Windows.Threading.DispatcherPriority.Background);

                    return;
                }

                if (e.PropertyName != nameof(MainViewModel.SelectedMailBody))
                    return;

                if (!string.IsNullOrWhiteSpace(vm.SelectedMailBody))
                    return;

                var previewBrowser = GetMailPreviewBrowser();

                // The blank page is shown without CleanupPreviewAttachments, so the last preview's
                // attachment folder stays until the next preview or until the window closes.
                if (previewBrowser != null)
                    NavigateBrowserToHtml(previewBrowser, "<html><body></body></html>");
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Writes the page to a new, uniquely named UTF-8 file under the HtmlPreview temp folder
        /// and navigates to it. If writing or navigating throws, the HTML is passed to
        /// NavigateToString instead, and the recorded file stays as it was.
        /// </summary>
        private void NavigateBrowserToHtml(WebBrowser browser, string html)
        {
            try
            {
                var previewFolder = Path.Combine(Path.GetTempPath() , "IxsaTra" ,
                                                 "HtmlPreview");

                Directory.CreateDirectory(previewFolder);

                var htmlFilePath = Path.Combine(previewFolder , $"preview_{Guid.NewGuid():N}.html");

                File.WriteAllText(htmlFilePath , html , Encoding.UTF8);

                // The browser navigates before the old file is deleted, and the new path is
                // recorded only after the delete, so DeletePreviewHtmlFile removes the previous
                // page rather than the one just written.
                browser.Navigate(new Uri(htmlFilePath));

                // The page this one replaces is no longer shown, so its file is deleted.
                DeletePreviewHtmlFile();
                _previewHtmlFile = htmlFilePath;
            }
            catch
            {
                browser.NavigateToString(html);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // Close asks first; the view model is cleaned up in Window_Closing only after Yes.
                Close();
            }
            catch (Exception ex)
            {
                Close();
            }
        }



        /// <summary>
        /// Opens the help popup defined in XAML; nothing here closes it.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpPopup.IsOpen = true;
        }

        /// <summary>
        /// Opens the configured purchase link with the shell's default handler.
        /// </summary>
        private void BuyNow_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = CToolDetails.BuyNowLink,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Opens the configured contact link the same way.
        /// </summary>
        private void Contact_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = CToolDetails.ContactLink,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Opens the configured main link the same way.
        /// </summary>
        private void HowtoWork_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = CToolDetails.HomeMainLink,
                UseShellExecute = true
            });
        }
        
        /// <summary>
        /// Builds one subscription request for this tool's module at Standard pricing, has the
        /// licence controller write the request file, and shows the returned file path in a message
        /// box.
        /// </summary>
        private void btnGenerateRequestFile_Click(object sender, RoutedEventArgs e)
        {
            LicenseController LicenceControler = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
            SubscriptionRequestModel subscriptionRequestModel = new SubscriptionRequestModel
            {
                ModuleIndex = CToolDetails.ModuleId,
                ModelName = CToolDetails.ModuleName,
                pricingType = PricingType.Standard
            };

            List<SubscriptionRequestModel> subscriptionRequestModels = new List<SubscriptionRequestModel>();
            subscriptionRequestModels.Add(subscriptionRequestModel);

            string requestFilePath = LicenceControler.GenerateCustomLicenceRequest(subscriptionRequestModels);
            MessageBox.Show("Please share this file with our customer support: support@mailtool.example. \n" + requestFilePath, CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);

        }

        /// <summary>
        /// Shows the licence dialog modally; once it closes, the status is read again. For PRO, the
        /// activate and buy buttons are hidden and InitializeLicenseStatus updates the view model;
        /// any other result leaves the window unchanged. Errors are logged with their message only.
        /// </summary>
        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                license licence = new Views.license();
                licence.Owner = this;

                licence.ShowDialog();
                LicenseController LicenceControler = new LicenseController(CToolDetails.ToolId , CToolDetails.ToolName);
                var versionCheck = LicenceControler.GetLicenceStatus(150000);
                if (versionCheck == ToolVersion.PRO)
                {
                    btnActivate.Visibility = Visibility.Collapsed;
                    btnBuynow.Visibility = Visibility.Collapsed;
                    InitializeLicenseStatus();
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Same steps as btnActivate_Click, wired to another button.
        /// </summary>
        private void btnActive_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                license licence = new Views.license();
                licence.Owner = this;

                licence.ShowDialog();
                LicenseController LicenceControler = new LicenseController(CToolDetails.ToolId , CToolDetails.ToolName);
                var versionCheck = LicenceControler.GetLicenceStatus(150000);
                if (versionCheck == ToolVersion.PRO)
                {
                    btnActivate.Visibility = Visibility.Collapsed;
                    btnBuynow.Visibility = Visibility.Collapsed;
                    InitializeLicenseStatus();
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }

        }

        /// <summary>
        /// Opens the purchase link, as BuyNow_Click does.
        /// </summary>
        private void btnBuy_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = CToolDetails.BuyNowLink,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Asks for confirmation before closing, and No cancels the close. On Yes, the view model
        /// is cleaned up, its temporary PST files are removed, and then the preview files are
        /// removed, in that order, before the window closes. Exit_Click reaches this handler
        /// through Close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (MessageBox.Show("Are you sure you want to exit from the Application?", CToolDetails.ToolTitle, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }

                _viewModel.Cleanup();
                _viewModel.CleanupTemporaryPstFiles();
                CleanupPreviewAttachments();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Reads the licence state and sets both button visibilities and the view model's version
        /// status. PRO hides the activate and buy buttons, TRIAL shows them, and any other result
        /// shows them and is recorded as FREE.
        /// </summary>
        public void InitializeLicenseStatus()
        {
            try
            {
                var LicenceControler = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                var versionCheck = LicenceControler.GetLicenceStatus(15);
                if (versionCheck == ToolVersion.PRO)
                {
                    btnActivate.Visibility = Visibility.Collapsed;
                    btnBuynow.Visibility = Visibility.Collapsed;
                    _viewModel.SetVersionStatus(ToolVersion.PRO);
                }
                else if (versionCheck == ToolVersion.TRIAL)
                {
                    btnActivate.Visibility = Visibility.Visible;
                    btnBuynow.Visibility = Visibility.Visible;
                    _viewModel.SetVersionStatus(ToolVersion.TRIAL);
                }
                else
                {
                    btnActivate.Visibility = Visibility.Visible;

                    btnBuynow.Visibility = Visibility.Visible;


                    _viewModel.SetVersionStatus(ToolVersion.FREE);
                }

            }
            catch (Exception ex)
            {
            }
        }
    }
}
