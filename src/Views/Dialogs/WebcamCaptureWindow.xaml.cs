/*
 * Runs a WPF dialog that opens the first video capture device through Windows MediaCapture, shows
 * its color frames as a mirrored live preview, and lets the user snapshot one frame as JPEG bytes.
 * Frames arrive off the UI thread in FrameReader_FrameArrived, which swaps the newest Bgra8 copy
 * into _latestFrame under _frameLock and queues a dispatcher render only when none is already
 * waiting. RenderLatestFrame and Capture_Click each copy that shared frame under the same lock
 * before using it. A snapshot stays pending until Confirm_Click publishes it, and closing the
 * window tears down the reader, the stored frame and the device.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;
using BitmapEncoder = Windows.Graphics.Imaging.BitmapEncoder;

namespace Ralvelia.Views.Dialogs
{
    public partial class WebcamCaptureWindow : Window
    {
        /// <summary>
        /// Set only by Confirm_Click from the pending JPEG, so it stays null after cancel or skip.
        /// </summary>
        public byte[]? CapturedImageBytes { get; private set; }
        /// <summary>
        /// Skip also closes with DialogResult true, so callers need this flag to tell a skip from a
        /// confirmed photo.
        /// </summary>
        public bool SkippedPhoto { get; private set; }

        private MediaCapture? _mediaCapture;
        private MediaFrameReader? _frameReader;
        /// <summary>
        /// Newest converted frame, owned by this window; it is replaced and disposed only under
        /// _frameLock, and readers take their own copy instead of keeping this reference.
        /// </summary>
        private SoftwareBitmap? _latestFrame;
        private readonly object _frameLock = new();
        /// <summary>
        /// A 0 or 1 flag changed with Interlocked; frames that arrive while a render is queued just
        /// overwrite _latestFrame and do not queue another.
        /// </summary>
        private int _uiUpdateScheduled;
        /// <summary>
        /// Reused across renders and rebuilt only when the frame size changes.
        /// </summary>
        private WriteableBitmap? _previewBitmap;
        private byte[]? _pendingBytes;
        private bool _isCapturing;
        private int _frameArrivedCount;
        private int _renderCount;
        /// <summary>
        /// While set, renders keep refreshing _previewBitmap but stop reassigning
        /// CameraPreview.Source.
        /// </summary>
        private BitmapImage? _pendingCapturedImage;

        private enum UiState { Loading, Live, Capturing, Captured, NoCamera }

        public WebcamCaptureWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // State goes from Loading to Live, or to NoCamera when no device, color source or
            // started reader was found.
            SetState(UiState.Loading);
            var ok = await InitCameraAsync();
            SetState(ok ? UiState.Live : UiState.NoCamera);
        }

        private async Task<bool> InitCameraAsync()
        {
            try
            {
                // Only the first enumerated video capture device is used.
                var devices = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(
                    Windows.Devices.Enumeration.DeviceClass.VideoCapture);
                if (devices.Count == 0) return false;

                _mediaCapture = new MediaCapture();
                // Cpu memory preference asks for frames in system memory, so the handler can read
                // VideoMediaFrame.SoftwareBitmap.
                await _mediaCapture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = devices[0].Id,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                    SharingMode = MediaCaptureSharingMode.ExclusiveControl
                });

                // Takes the first source reporting Color; without one the method returns false and
                // the initialized capture is released later on closing.
                var colorSource = _mediaCapture.FrameSources.Values
                    .FirstOrDefault(source => source.Info.SourceKind == MediaFrameSourceKind.Color);
                if (colorSource == null) return false;

                _ = colorSource.CurrentFormat;
                _frameReader = await _mediaCapture.CreateFrameReaderAsync(colorSource);
                _frameReader.FrameArrived += FrameReader_FrameArrived;
                var status = await _frameReader.StartAsync();
                // Any status other than Success is reported as no camera.
                return status == MediaFrameReaderStartStatus.Success;
            }
            catch (Exception)
            {
                // A failure at any step releases whatever was created so far.
                await SafeDisposeCaptureAsync();
                return false;
            }
        }

        private void FrameReader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
        {
            try
            {
                // Returns null when no frame is ready; the frame is disposed at the end of this
                // method, which is why the bitmap is copied before leaving.
                using var mediaFrame = sender.TryAcquireLatestFrame();
                var rawBitmap = mediaFrame?.VideoMediaFrame?.SoftwareBitmap;
                if (rawBitmap == null) return;

                Interlocked.Increment(ref _frameArrivedCount);

                SoftwareBitmap? converted = null;

                // Every stored frame becomes Bgra8 with alpha ignored, matching the
                // 4-bytes-per-pixel math and the Bgr32 preview format downstream.
                if (rawBitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8 ||
                    rawBitmap.BitmapAlphaMode != BitmapAlphaMode.Ignore)
                {
                    converted = SoftwareBitmap.Convert(
                        rawBitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
                    rawBitmap = converted;
                }

                // The copy is independent of both the media frame and the temporary conversion, so
                // both can be released here.
                var nextFrame = SoftwareBitmap.Copy(rawBitmap);
                converted?.Dispose();

                SoftwareBitmap? oldFrame;
                // Disposing the old frame outside the lock relies on readers only copying it while
                // holding the same lock.
                lock (_frameLock)
                {
                    oldFrame = _latestFrame;
                    _latestFrame = nextFrame;
                }
                oldFrame?.Dispose();

                // Only the call that moves the flag from 0 to 1 posts a render, at Render
                // priority.
                if (Interlocked.CompareExchange(ref _uiUpdateScheduled, 1, 0) == 0)
                    Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Render,
                        new Action(RenderLatestFrame));
            }
            catch (Exception)
            {
            }
        }

        private void RenderLatestFrame()
        {
            // Clearing the flag before reading lets a frame that arrives during this render queue
            // another one, so the newest frame is not left unshown.
            Interlocked.Exchange(ref _uiUpdateScheduled, 0);

            try
            {
                SoftwareBitmap? softwareBitmap;
                lock (_frameLock)
                {
                    softwareBitmap = _latestFrame != null
                        ? SoftwareBitmap.Copy(_latestFrame)
                        : null;
                }

                if (softwareBitmap == null) return;

                using (softwareBitmap)
                {
                    var width = softwareBitmap.PixelWidth;
                    var height = softwareBitmap.PixelHeight;
                    // Sized for tightly packed Bgra8; for example 640 by 480 gives 1,228,800
                    // bytes.
                    var pixelBuffer = new Windows.Storage.Streams.Buffer((uint)(width * height * 4));
                    softwareBitmap.CopyToBuffer(pixelBuffer);
                    var pixels = pixelBuffer.ToArray();
                    // Mirrors the preview so it moves like a mirror for the user.
                    FlipHorizontalBgra(pixels, width, height);

                    if (_previewBitmap == null ||
                        _previewBitmap.PixelWidth != width ||
                        _previewBitmap.PixelHeight != height)
                    {
                        // Bgr32 reads the same byte layout as Bgra8 and ignores the fourth byte,
                        // matching the Ignore alpha mode.
                        _previewBitmap = new WriteableBitmap(
                            width, height, 96, 96, PixelFormats.Bgr32, null);
                    }

                    _previewBitmap.WritePixels(
                        new Int32Rect(0, 0, width, height), pixels, width * 4, 0);

                    if (_pendingCapturedImage == null)
                        CameraPreview.Source = _previewBitmap;

                    Interlocked.Increment(ref _renderCount);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reverses pixel order within each row in place, swapping all four bytes of pixel x with
        /// pixel width-1-x; for width 5, x runs 0 and 1, swapping 0 with 4 and 1 with 3 while pixel
        /// 2 stays; widths 0 and 1 change nothing.
        /// </summary>
        private static void FlipHorizontalBgra(byte[] pixels, int width, int height)
        {
            var stride = width * 4;
            for (int y = 0; y < height; y++)
            {
                var rowStart = y * stride;
                for (int x = 0; x < width / 2; x++)
                {
                    var leftOffset = rowStart + (x * 4);
                    var rightOffset = rowStart + ((width - 1 - x) * 4);
                    for (int channel = 0; channel < 4; channel++)
                    {
                        (pixels[leftOffset + channel], pixels[rightOffset + channel]) =
                            (pixels[rightOffset + channel], pixels[leftOffset + channel]);
                    }
                }
            }
        }

        private async void Capture_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second capture starting while this one is still awaiting encoding.
            if (_isCapturing) return;
            _isCapturing = true;
            SetState(UiState.Capturing);

            SoftwareBitmap? snapshot;
            lock (_frameLock)
            {
                // Copying under the lock lets the frame thread keep replacing and disposing
                // _latestFrame during encoding.
                snapshot = _latestFrame != null ? SoftwareBitmap.Copy(_latestFrame) : null;
            }

            SoftwareBitmap? mirrored = null;
            try
            {
                // Having no frame yet takes the same error path as a failed encode.
                if (snapshot == null)
                    throw new InvalidOperationException("Chưa có hình ảnh từ camera");

                // Mirrored so the saved photo matches what the preview showed.
                mirrored = MirrorBgra8SoftwareBitmap(snapshot);

                using var stream = new InMemoryRandomAccessStream();
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream);
                encoder.SetSoftwareBitmap(mirrored);
                await encoder.FlushAsync();

                // Reads the encoded JPEG back from position 0 into a managed array of exactly
                // stream.Size bytes.
                stream.Seek(0);
                using var reader = new DataReader(stream.GetInputStreamAt(0));
                await reader.LoadAsync((uint)stream.Size);
                var bytes = new byte[stream.Size];
                reader.ReadBytes(bytes);

                _pendingBytes = bytes;

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(bytes);
                // OnLoad reads the whole stream during EndInit, and Freeze makes the image
                // immutable.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                _pendingCapturedImage = bmp;

                CapturedPhotoPreview.Source = bmp;
                SetState(UiState.Captured);
            }
            catch (Exception)
            {
                MessageBox.Show(
                    "Không thể chụp ảnh, vui lòng thử lại.",
                    "Lỗi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                SetState(UiState.Live);
            }
            finally
            {
                // Both bitmaps are released and the guard cleared whether or not the capture
                // succeeded.
                snapshot?.Dispose();
                mirrored?.Dispose();
                _isCapturing = false;
            }
        }

        /// <summary>
        /// Returns a new Bgra8 bitmap with each row reversed, keeping the source alpha mode and
        /// leaving the source untouched; the caller owns the result, and the buffer math assumes a
        /// packed Bgra8 source like the frames stored by the handler.
        /// </summary>
        private static SoftwareBitmap MirrorBgra8SoftwareBitmap(SoftwareBitmap source)
        {
            var width = source.PixelWidth;
            var height = source.PixelHeight;
            var bufferSize = width * height * 4;
            var pixelBuffer = new Windows.Storage.Streams.Buffer((uint)bufferSize);
            source.CopyToBuffer(pixelBuffer);
            var pixels = pixelBuffer.ToArray();
            FlipHorizontalBgra(pixels, width, height);

            var mirrored = new SoftwareBitmap(
                BitmapPixelFormat.Bgra8,
                width,
                height,
                source.BitmapAlphaMode);
            mirrored.CopyFromBuffer(pixels.AsBuffer());
            return mirrored;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // ConfirmPanel is visible only in the Captured state, where the pending bytes have
            // been set.
            CapturedImageBytes = _pendingBytes;
            DialogResult = true;
            Close();
        }

        private void Retake_Click(object sender, RoutedEventArgs e)
        {
            _pendingBytes = null;
            // Clearing the pending image lets the next render put the live bitmap back into
            // CameraPreview.Source.
            _pendingCapturedImage = null;
            CapturedPhotoPreview.Source = null;
            SetState(UiState.Live);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SkipPhoto_Click(object sender, RoutedEventArgs e)
        {
            SkippedPhoto = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Derives every panel from one state: Loading and Capturing share the loading panel with
        /// different text, and the capture button is enabled only in Live.
        /// </summary>
        private void SetState(UiState state)
        {
            LoadingPanel.Visibility = state == UiState.Loading || state == UiState.Capturing
                ? Visibility.Visible : Visibility.Collapsed;
            LoadingText.Text = state == UiState.Capturing ? "Đang chụp ảnh..." : "Đang chuẩn bị camera...";

            PlaceholderPanel.Visibility = Visibility.Collapsed;
            FaceGuide.Visibility = state == UiState.Live ? Visibility.Visible : Visibility.Collapsed;
            NoCameraPanel.Visibility = state == UiState.NoCamera ? Visibility.Visible : Visibility.Collapsed;


            CameraPreview.Visibility = state == UiState.Captured
                ? Visibility.Collapsed : Visibility.Visible;
            CapturedPhotoBorder.Visibility = state == UiState.Captured
                ? Visibility.Visible : Visibility.Collapsed;

            CaptureButton.Visibility = state == UiState.Captured
                ? Visibility.Collapsed : Visibility.Visible;
            CaptureButton.IsEnabled = state == UiState.Live;
            ConfirmPanel.Visibility = state == UiState.Captured
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Closing is not deferred by this await, so teardown may finish after the window has
        /// closed.
        /// </summary>
        private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            await SafeDisposeCaptureAsync();
        }

        /// <summary>
        /// Stops and unsubscribes the reader first so no new frames arrive, then releases the
        /// stored frame under the lock, then the device; each step swallows its errors so later
        /// steps still run, and every field ends up null.
        /// </summary>
        private async Task SafeDisposeCaptureAsync()
        {
            try
            {
                if (_frameReader != null)
                {
                    _frameReader.FrameArrived -= FrameReader_FrameArrived;
                    await _frameReader.StopAsync();
                    _frameReader.Dispose();
                }
            }
            catch { }
            finally { _frameReader = null; }

            lock (_frameLock)
            {
                _latestFrame?.Dispose();
                _latestFrame = null;
            }

            try { _mediaCapture?.Dispose(); } catch { }
            _mediaCapture = null;
        }
    }
}
