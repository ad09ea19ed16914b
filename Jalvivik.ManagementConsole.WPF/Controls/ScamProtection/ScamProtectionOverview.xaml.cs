/*
 * Turns dragged, pasted or browsed content into a ScanInput and passes it to the view model
 * through SetScanInput. Dropped or pasted data goes through HandleIncomingData, which tries a URL,
 * then a file, then text, then an image. The first reader that claims the data decides the result,
 * and problems are reported as a ScanInput with a FailedReason instead of an exception. Pasted or
 * dropped text and bitmaps are written to temp files marked IsTemp. The control also starts and
 * stops a frame-by-frame progress animation and moves focus in step with the view model's
 * panel-visibility properties. HttpImageHelper checks image URL extensions and loads the remote
 * preview.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.ScamProtection;
using Jalvivik.ObjectModule;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Jalvivik.ManagementConsole.WPF.Controls.ScamProtection {
    /// <summary>
    /// Interaction logic for ScamProtectionOverview.xaml
    /// </summary>
    public partial class ScamProtectionOverview : UserControl {
        /// <summary>
        /// Hooks DataContextChanged here because view-model events can only be subscribed once a
        /// ScamProtectionOverviewVM is assigned; the animation is built on Loaded.
        /// </summary>
        public ScamProtectionOverview() {
            InitializeComponent();
            DataContextChanged += new DependencyPropertyChangedEventHandler(ScamProtectionOverview_DataContextChanged);
            Loaded += ScamProtectionOverview_Loaded;
        }

        /// <summary>
        /// Created in the Loaded handler and then started or stopped by Vm_PropertyChanged as the
        /// progress panel's visibility changes.
        /// </summary>
        ProgressAnimation _progressAnimation;
        private void ScamProtectionOverview_Loaded(object sender, RoutedEventArgs e) {
            // Builds 90 siteoforigin pack URIs, so the PNGs are read from the application's folder
            // rather than from embedded resources; the "000" format pads the index, for example i
            // = 7 gives frame_007.png.
            var framePaths =
                Enumerable.Range(1, 90)
                .Select(i => $"pack://siteoforigin:,,,/Assets/CDLP/Progress/frame_{i:000}.png")
                .ToArray();

            _progressAnimation = new ProgressAnimation(framePaths,    TimeSpan.FromSeconds(3));

            // Each frame the animation raises replaces the image source, so imgProgress always
            // shows the latest frame.
            _progressAnimation.FrameChanged +=
                bitmap => imgProgress.Source = bitmap;
        }

        /// <summary>
        /// Only a ScamProtectionOverviewVM context is wired up; null or any other context type
        /// returns without subscribing.
        /// </summary>
        private void ScamProtectionOverview_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            ScamProtectionOverviewVM vm = DataContext as ScamProtectionOverviewVM;
            if (vm == null)
                return;

            vm.PropertyChanged += Vm_PropertyChanged;

            // FileSelected carries a path chosen by browsing, and an empty path means the dialog
            // was cancelled, so nothing is set. Dispatcher.Invoke runs the work on the control's
            // thread whatever thread raises the event, and it blocks the raiser until the work is
            // done.
            vm.FileSelected += (s, path) => {
                Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)delegate {
                    if (TryToGetFileFromBrowse(path, out var input) == true) {
                        vm.SetScanInput(input);
                    }
                });
            };
        }

        /// <summary>
        /// Reacts only to the two visibility properties, matched by name string. Each branch reads
        /// the DataContext again inside the dispatched delegate, so it acts on the current value
        /// rather than the one from when the event was raised.
        /// </summary>
        void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            // Focusing the drop area when the initial panel appears lets Ctrl+V reach
            // DropArea_PreviewKeyDown without a click first.
            if (e.PropertyName == "pnlScanInitial_Visible") {
                Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)delegate {
                    if ((DataContext as ScamProtectionOverviewVM).pnlScanInitial_Visible == true) {
                        DropArea.Focus();
                    }
                });
            }

            // The animation runs only while the progress panel is shown; any other value of
            // pnlScanProgress_Visible stops it.
            if (e.PropertyName == "pnlScanProgress_Visible") {
                Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)delegate {
                    if ((DataContext as ScamProtectionOverviewVM).pnlScanProgress_Visible == true) {
                        _progressAnimation.Start();
                    } else {
                        _progressAnimation.Stop();
                    }
                });
            }
        }

        /// <summary>
        /// Clicking gives DropArea keyboard focus, which it needs to receive the preview key events
        /// that handle Ctrl+V.
        /// </summary>
        private void DropArea_PreviewMouseDown(Object sender, MouseButtonEventArgs e) {
            DropArea.Focus();
        }

        private void DropArea_PreviewKeyDown(Object sender, KeyEventArgs e) {
            // Tests the Control bit with a mask, so Ctrl+Shift+V also pastes. Marking the event
            // handled stops the key from being processed further.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.V) {
                PasteFromClipboard();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The paste button follows the same clipboard path as Ctrl+V.
        /// </summary>
        private void btnPaste_Click(Object sender, RoutedEventArgs e) {
            PasteFromClipboard();
            e.Handled = true;
        }

        #region Drag/Drop+ Paste Handlers 
        /// <summary>
        /// The white border signals an acceptable drag; DragLeave restores grey. Acceptance uses
        /// CanAccept, which does not list the "UniformResourceLocator" format, so a drag carrying
        /// only that format shows no drop effect.
        /// </summary>
        private void DropArea_DragOver(Object sender, DragEventArgs e) {
            if (CanAccept(e.Data)) {
                e.Effects = DragDropEffects.Copy;

                DropArea.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(("#FFFFFF"));
            } else {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Drops use fromClipboard false, so any failure is labelled Drop or DropError instead of
        /// Clipboard.
        /// </summary>
        private void DropArea_Drop(Object sender, DragEventArgs e) {
            HandleIncomingData(e.Data, false);
            e.Handled = true;
        }

        private void DropArea_DragLeave(Object sender, DragEventArgs e) {
            DropArea.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(("#CCCCCC"));
        }

        /// <summary>
        /// Clipboard.GetDataObject throws ExternalException when the clipboard cannot be opened.
        /// That case is turned into an Unknown input with ClipboardError so the view model can show
        /// it.
        /// </summary>
        private void PasteFromClipboard() {
            try {
                IDataObject data = Clipboard.GetDataObject();
                if (data == null)
                    return;

                HandleIncomingData(data, true);
            } catch (System.Runtime.InteropServices.ExternalException) {
                var vm = DataContext as ScamProtectionOverviewVM;
                vm.SetScanInput(new ScanInput() {
                    Kind = ScanInputKind.Unknown,
                    Source = ScanInputSource.Clipboard,
                    FailedReason = ScanInputFailedReason.ClipboardError
                });
            }
        }

        /// <summary>
        /// Accepts the data if any one of the six listed formats is present; which one is present
        /// is sorted out later by HandleIncomingData.
        /// </summary>
        private bool CanAccept(IDataObject data) {
            if (data == null)
                return false;

            return
                   data.GetDataPresent(DataFormats.FileDrop) ||   // File(s)
                   data.GetDataPresent(DataFormats.UnicodeText) ||   // Clipboard text
                   data.GetDataPresent(DataFormats.Text) ||   // Fallback
                   data.GetDataPresent(DataFormats.Bitmap) ||   // Bitmap image (IMPORTANT)
                   data.GetDataPresent("PNG") ||                // PNG stream
                   data.GetDataPresent("image/png");            // Alternate PNG naming

        }

        /// <summary>
        /// Each TryToGet method returns true as soon as its kind of data is present, even if
        /// reading it failed, so the first kind found decides the outcome. For example, a file drop
        /// whose path no longer exists yields FileNotFound, and text is not tried. A web link whose
        /// path does not end in an image extension makes the URL reader return false, so it falls
        /// through and is scanned as text when text is present. If none of the readers claims the
        /// data, SetScanInput is not called.
        /// </summary>
        private void HandleIncomingData(IDataObject data, bool fromClipboard) {
            ScamProtectionOverviewVM vm = DataContext as ScamProtectionOverviewVM;
            if (vm == null)
                return;

            try {
                ScanInput input = null;

                // 1. URL FIRST
                if (TryToGetUniformResourceLocator(data, fromClipboard, out input) == true) {
                    vm.SetScanInput(input);
                    return;
                }

                // 2. FILE SECOND
                if (TryToGetFile(data, fromClipboard, out input) == true) {
                    vm.SetScanInput(input);
                    return;
                }

                // 3. TEXT THIRD
                if (TryToGetText(data, fromClipboard, out input) == true) {
                    vm.SetScanInput(input);
                    return;
                }

                // 4. IMAGE LAST
                if (TryToGetImage(data, fromClipboard, out input) == true) {
                    vm.SetScanInput(input);
                    return;
                }
            } catch (Exception ex) {
                // Any exception from the readers is logged and reported as an Unknown input with
                // the matching source and error.
                Logger.Instance.Error("HandleIncomingData Failed: " + ex, false);
                vm.SetScanInput(new ScanInput() {
                    Kind = ScanInputKind.Unknown,
                    Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                    FailedReason = fromClipboard ? ScanInputFailedReason.ClipboardError : ScanInputFailedReason.DropError
                });
            }

        }

        /// <summary>
        /// Returns false only when FileDrop is absent or the path list is null or empty; in that
        /// case the failed input it builds is ignored by the caller, which goes on to try text.
        /// Multiple files, a folder or a missing path all return true with a specific FailedReason,
        /// so the file outcome wins over the other formats.
        /// </summary>
        private bool TryToGetFile(IDataObject data, bool fromClipboard, out ScanInput input) {
            if (data.GetDataPresent(DataFormats.FileDrop) == false) {
                input = null;
                return false;
            }

            string[] paths = null;

            try {
                paths = data.GetData(DataFormats.FileDrop) as string[];

            } catch (Exception ex) {
                Logger.Instance.Error("GetData Failed: " + ex, false);
            }

            // A GetData failure is logged above and leaves paths null, so it ends up here in the
            // same way as an empty list.
            if (paths == null || paths.Count() == 0) {
                input = new ScanInput() {
                    Kind = ScanInputKind.File,
                    Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                    FailedReason = fromClipboard ? ScanInputFailedReason.ClipboardError : ScanInputFailedReason.DropError
                };
                return false;
            }

            if (paths.Count() > 1) {
                input = new ScanInput() {
                    Kind = ScanInputKind.File,
                    Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                    FailedReason = ScanInputFailedReason.MultipleFiles
                };
                return true;
            }

            string path = paths[0];

            if (Directory.Exists(path) == true) {
                input = new ScanInput() {
                    Kind = ScanInputKind.File,
                    Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                    FailedReason = ScanInputFailedReason.FolderNotSupported
                };
                return true;
            }

            if (File.Exists(path) == false) {
                input = new ScanInput() {
                    Kind = ScanInputKind.File,
                    Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                    FailedReason = ScanInputFailedReason.FileNotFound
                };
                return true;
            }

            BitmapSource thumbnail = null;

            // Failures in the thumbnail or file-name lookup are swallowed: Thumbnail stays null
            // and Text falls back to the full path.
            try {
                thumbnail = FileThumbnailHelper.GetFileThumbnail(path, 128);

            } catch { }

            string text = path;

            try {
                text = System.IO.Path.GetFileName(path);

            } catch { }

            input = new ScanInput() {
                Kind = ScanInputKind.File,
                Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                IsTemp = false,
                FilePath = path,
                FailedReason = ScanInputFailedReason.None,
                Thumbnail = thumbnail,
                Text = text
            };
            return true;
        }

        /// <summary>
        /// Handles a path from the view model's browse event. Unlike a drop, a folder and a missing
        /// file are both reported as FileNotFound, and the result is marked with the Browse source.
        /// </summary>
        private bool TryToGetFileFromBrowse(string path, out ScanInput input) {
            if (string.IsNullOrEmpty(path)) {
                input = null;
                return false; // empty selection means canceled
            }

            if (Directory.Exists(path) == true || File.Exists(path) == false) {
                input = new ScanInput() {
                    Kind = ScanInputKind.File,
                    Source = ScanInputSource.Browse,
                    FailedReason = ScanInputFailedReason.FileNotFound
                };
                return true;
            }

            BitmapSource thumbnail = null;

            try {
                thumbnail = FileThumbnailHelper.GetFileThumbnail(path, 128);

            } catch { }

            string text = path;

            try {
                text = System.IO.Path.GetFileName(path);

            } catch { }

            input = new ScanInput() {
                Kind = ScanInputKind.File,
                Source = ScanInputSource.Browse,
                IsTemp = false,
                FilePath = path,
                FailedReason = ScanInputFailedReason.None,
                Thumbnail = thumbnail,
                Text = text

            };
            return true;

        }

        /// <summary>
        /// Reads UnicodeText first and falls back to Text only when that gives nothing or only
        /// whitespace. "exists" records whether either format was present, and "mem" records an
        /// OutOfMemoryException from either read. Whitespace-only text is treated as a failed read.
        /// </summary>
        private bool TryToGetText(IDataObject data, bool fromClipboard, out ScanInput input) {
            bool mem = false;
            bool exists = false;

            string textData = null;
            // textData is still null at this point, so the whitespace test always passes; only the
            // format check decides this branch.
            if (string.IsNullOrWhiteSpace(textData) && data.GetDataPresent(DataFormats.UnicodeText)) {
                exists = true;
                try {
                    textData = data.GetData(DataFormats.UnicodeText) as string;

                } catch (OutOfMemoryException ex) {
                    mem = true;
                    Logger.Instance.Error("GetData Failed: " + ex, false);

                } catch (Exception ex) {
                    Logger.Instance.Error("GetData Failed: " + ex, false);
                }
            }

            if (string.IsNullOrWhiteSpace(textData) && data.GetDataPresent(DataFormats.Text)) {
                exists = true;
                try {
                    textData = data.GetData(DataFormats.Text) as string;

                } catch (OutOfMemoryException ex) {
                    mem = true;
                    Logger.Instance.Error("GetData Failed: " + ex, false);

                } catch (Exception ex) {
                    Logger.Instance.Error("GetData Failed: " + ex, false);
                }
            }

            if (exists == false) {
                input = null;
                return false;
            }

            // Distinguishes running out of memory from other read failures. For example, clipboard
            // text that fails with OutOfMemoryException and has no usable Text fallback gives
            // MemoryError rather than ClipboardError.
            if (string.IsNullOrWhiteSpace(textData)) {
                if (mem == true) {
                    input = new ScanInput() {
                        Kind = ScanInputKind.Text,
                        Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                        FailedReason = ScanInputFailedReason.MemoryError
                    };
                    return true;
                } else {
                    input = new ScanInput() {
                        Kind = ScanInputKind.Text,
                        Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                        FailedReason = fromClipboard ? ScanInputFailedReason.ClipboardError : ScanInputFailedReason.DropError
                    };
                    return true;
                }
            }

            // The text is written to a temp file so it can be scanned like a file. IsTemp is set
            // to true, and Text keeps the full content for display.
            string filePath = SaveTextToTempFile(textData);

            if (filePath == null) {
                input = new ScanInput() {
                    Kind = ScanInputKind.Text,
                    Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                    FailedReason = ScanInputFailedReason.TempFileError
                };
                return true;
            }

            BitmapSource thumbnail = null;

            try {
                thumbnail = FileThumbnailHelper.GetFileTypeIcon("txt", true);

            } catch { }

            input = new ScanInput() {
                Kind = ScanInputKind.Text,
                Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                FilePath = filePath,
                IsTemp = true,
                FailedReason = ScanInputFailedReason.None,
                Text = textData,
                Thumbnail = thumbnail
            };
            return true;
        }

        /// <summary>
        /// Tries three image sources in turn: Bitmap, then "PNG", then "image/png", stopping at the
        /// first that produces a BitmapSource. "bitmapExists" records whether any of these formats
        /// was present. If a format was present but nothing could be decoded, the result is
        /// UnsupportedFormat.
        /// </summary>
        private bool TryToGetImage(IDataObject data, bool fromClipboard, out ScanInput input) {
            bool bitmapExists = false;

            BitmapSource image = null;

            if (image == null && data.GetDataPresent(DataFormats.Bitmap)) {
                bitmapExists = true;
                try {
                    image = data.GetData(DataFormats.Bitmap) as BitmapSource;
                } catch (Exception ex) {// InvalidCastException
                    Logger.Instance.Error("GetData Failed: " + ex, false);
                }
            }

            if (image == null && data.GetDataPresent("PNG")) {
                bitmapExists = true;
                try {
                    image = data.GetBitmapFromStream("PNG");
                } catch (Exception ex) {
                    Logger.Instance.Error("GetData Failed: " + ex, false);
                }
            }

            if (image == null && data.GetDataPresent("image/png")) {
                bitmapExists = true;
                try {
                    image = data.GetBitmapFromStream("image/png");
                } catch (Exception ex) {
                    Logger.Instance.Error("GetData Failed: " + ex, false);
                }
            }

            if (!bitmapExists) {
                input = null;
                return false;
            }

            if (image == null) {
                input = new ScanInput() {
                    Kind = ScanInputKind.Image,
                    Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                    FailedReason = ScanInputFailedReason.UnsupportedFormat
                };

                return true;
            }

            // The decoded image is saved as a temp PNG for scanning. It also serves as its own
            // thumbnail, and Text is a localized label chosen by whether it came from the
            // clipboard or a drop.
            string filePath = SaveBitmapToTempPng(image);

            if (filePath == null) {
                input = new ScanInput() {
                    Kind = ScanInputKind.Image,
                    Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                    FailedReason = ScanInputFailedReason.TempFileError
                };

                return true;
            }

            input = new ScanInput() {
                Kind = ScanInputKind.Image,
                Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                FilePath = filePath,
                IsTemp = true,
                FailedReason = ScanInputFailedReason.None,
                Text = fromClipboard ? ResourceMgr.Instance.GetStringValue("JID_MC_LABEL_SCAM_IMAGE_FROM_CLIPBOARD", "") : ResourceMgr.Instance.GetStringValue("JID_MC_LABEL_SCAM_IMAGE_DROPPED", ""),
                Thumbnail = image
            };

            return true;
        }


        private bool TryToGetUniformResourceLocator(IDataObject data, bool fromClipboard, out ScanInput input) {
            if (data.GetDataPresent("UniformResourceLocator") == false) {
                input = null;
                return false;
            }

            string text = null;

            try {
                text = GetDataAsString(data, "UniformResourceLocator");

            } catch (Exception ex) {
                Logger.Instance.Error("GetData Failed: " + ex, false);
            }

            if (string.IsNullOrWhiteSpace(text)) {
                input = new ScanInput() {
                    Kind = ScanInputKind.Url,
                    Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                    FailedReason = fromClipboard ? ScanInputFailedReason.ClipboardError : ScanInputFailedReason.DropError
                };
                return true;
            }

            int index = text.IndexOf("http://", StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                index = text.IndexOf("https://", StringComparison.OrdinalIgnoreCase);

            if (index < 0) {
                input = new ScanInput() {
                    Kind = ScanInputKind.Url,
                    Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                    FailedReason = ScanInputFailedReason.UnsupportedFormat
                };
                return true;
            }

            // Everything from the prefix to the end is kept and then trimmed, so trailing
            // whitespace or a line break after the link is removed.
            string url = text.Substring(index).Trim();

            if (IsHttpUrl(url) == false) {
                input = new ScanInput() {
                    Kind = ScanInputKind.Url,
                    Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                    FailedReason = ScanInputFailedReason.UnsupportedFormat
                };
                return true;
            }

            if (HttpImageHelper.IsImageUrl(url) == false) {
                input = null;
                return false;
            }

            // The preview may be null if loading fails; the input still succeeds with the URL as
            // both FilePath and Text, and IsTemp is false because no local file is made.
            BitmapSource image = HttpImageHelper.GetBitmapSourceFromImageUrl(url);

            input = new ScanInput() {
                Kind = ScanInputKind.Url,
                Source = fromClipboard ? ScanInputSource.Clipboard : ScanInputSource.Drop,
                FilePath = url,
                IsTemp = false,
                FailedReason = ScanInputFailedReason.None,
                Text = url,
                Thumbnail = image
            };

            return true;
        }

        private static bool IsHttpUrl(string value) {
            return Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Format data can come back as a string, a Stream or another object. A stream is rewound
        /// when seekable and read as UTF-8 unless a byte order mark says otherwise. Disposing the
        /// reader also disposes the stream.
        /// </summary>
        private static string GetDataAsString(IDataObject data, string format) {
            object obj = data.GetData(format);
            if (obj == null)
                return null;

            if (obj is string s)
                return s;

            if (obj is Stream stream) {
                if (stream.CanSeek)
                    stream.Position = 0;

                using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true)) {
                    return reader.ReadToEnd();
                }
            }

            return obj.ToString();
        }

        /// <summary>
        /// FileMode.CreateNew makes the write fail if the temp name already exists. Any failure,
        /// including encoding, returns null, which callers report as TempFileError.
        /// </summary>
        private static string SaveBitmapToTempPng(BitmapSource bitmap) {
            if (bitmap == null) {
                return null;
            }

            try {
                string filePath = Jalvivik.Common.Directories.GetStoredDataTempFileName("_Scam", ".png");

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));

                using (FileStream stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write)) {
                    encoder.Save(stream);
                }

                return filePath;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Null text returns null without creating a file. Encoding.UTF8 writes a byte order mark
        /// at the start of the file, and any write failure returns null, which callers report as
        /// TempFileError.
        /// </summary>
        private static string SaveTextToTempFile(string text) {
            if (text == null)
                return null;

            try {
                string path = Jalvivik.Common.Directories.GetStoredDataTempFileName("_Scam", ".txt");

                File.WriteAllText(path, text, Encoding.UTF8);

                return path;
            } catch {
                return null;
            }
        }

        #endregion
    }

    /// <summary>
    /// Holds the static helpers that the URL reader uses to test for image links and load a preview
    /// bitmap.
    /// </summary>
    public static class HttpImageHelper {
        public static bool IsImageUrl(string path) {
            // EndsWith here is case-sensitive and looks only at the last characters. For example,
            // "photo.JPG" or "photo.jpg?w=200" is not treated as an image, so such links fall
            // through to the other readers.
            return path.EndsWith(".png") || path.EndsWith(".jpg") || path.EndsWith(".jpeg") || path.EndsWith(".gif") || path.EndsWith(".bmp") || path.EndsWith(".webp") || path.EndsWith(".tif") || path.EndsWith(".tiff") || path.EndsWith(".jfif") || path.EndsWith(".ico");
        }

        /// <summary>
        /// Builds a BitmapImage from the absolute URL with OnLoad caching, so the data is held in
        /// memory rather than read from the source on later use, and PreservePixelFormat keeps the
        /// source's pixel format. Freezing makes the bitmap usable from other threads. A blank URL
        /// or any load exception returns null.
        /// </summary>
        public static BitmapSource GetBitmapSourceFromImageUrl(string imageUrl) {
            if (string.IsNullOrWhiteSpace(imageUrl)) {
                return null;
            }

            try {
                BitmapImage bitmap = new BitmapImage();

                bitmap.BeginInit();
                bitmap.UriSource = new Uri(imageUrl, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bitmap.EndInit();

                if (bitmap.CanFreeze) {
                    bitmap.Freeze();
                }

                return bitmap;
            } catch {
                return null;
            }
        }
    }
}
