/*
 * Records the selected microphone to a WAV file in the save folder held by VoiceViewModel, with
 * start, pause and resume, restart, cancel and confirm commands and a running clock that ends
 * recording after one minute. Capture endpoints are listed on a background task and paired with
 * waveIn device numbers, and the result is published on the UI thread. The recorderState field
 * decides whether incoming buffers are written: only Recording writes, so paused audio is dropped
 * while the device keeps running. Stop stops the device and cancels the clock loop, and the
 * RecordingStopped handler then closes the file and can chain a fresh start for restart.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace VoiceChanger.ViewModel
{
    public class VoiceRecordViewModel : ViewModelBase
    {
        private bool audioIsEnable;
        private ObservableCollection<AudioDeviceViewModel> audioDeviceViewModels;
        private AudioDeviceViewModel selectedAudioDevice;
        /// <summary>
        /// Button flags: StartRecord true means start or resume is offered, PauseRecord true means
        /// a recording is running; StartAction also reads PauseRecord to decide whether the clock
        /// advances.
        /// </summary>
        private bool startRecord = true;
        private bool pauseRecord;
        private bool showVoice;
        private TimeSpan recordTime = TimeSpan.Zero;
        private WaveFileWriter captureWriter;
        private WaveFileWriter speakerWriter;
        /// <summary>
        /// Only Recording lets OnDataAvailable write buffers; Paused keeps the device and file
        /// open, NotRecording is set by Stop.
        /// </summary>
        private RecorderState recorderState = RecorderState.NotRecording;
        /// <summary>
        /// Set by ReStartRecordCommand and consumed by OnRecordingStopped, which starts the next
        /// recording once the old file is closed.
        /// </summary>
        private bool restartRecord;

        /// <summary>
        /// File name only, without folder; set on each fresh start and joined with SaveFolder again
        /// when CancelCommand deletes the file.
        /// </summary>
        public string captureDeviceFileName;

        private IWaveIn captureDevice;
        /// <summary>
        /// Both are created by StartAction and kept in fields so Stop can cancel the clock loop and
        /// a resume can restart the stopwatch.
        /// </summary>
        private CancellationTokenSource cancellationToken;
        private System.Diagnostics.Stopwatch stopwatch;

        public VoiceRecordViewModel()
        {
            // Endpoint enumeration runs off the UI thread; DeviceChangeAction marshals its results
            // back through the dispatcher.
            Task.Run(() =>
            {
                DeviceChangeAction();
            });
        }

        public bool AudioIsEnable
        {
            get => audioIsEnable;
            set => Set(ref audioIsEnable, value);
        }

        public ObservableCollection<AudioDeviceViewModel> AudioDeviceViewModels
        {
            get => audioDeviceViewModels;
            set => Set(ref audioDeviceViewModels, value);
        }

        public AudioDeviceViewModel SelectedAudioDevice
        {
            get => selectedAudioDevice;
            set => Set(ref selectedAudioDevice, value);
        }

        public bool StartRecord
        {
            get => startRecord;
            set => Set(ref startRecord, value);
        }

        public bool PauseRecord
        {
            get => pauseRecord;
            set => Set(ref pauseRecord, value);
        }

        public bool ShowVoice
        {
            get => showVoice;
            set => Set(ref showVoice, value);
        }

        public TimeSpan RecordTime
        {
            get => recordTime;
            set => Set(ref recordTime, value);
        }

        /// <summary>
        /// A capture endpoint is kept when its friendly name starts with the product name of a
        /// waveIn device. Index is that waveIn device's number, later used as DeviceNumber.
        /// </summary>
        public void DeviceChangeAction()
        {
            List<AudioDeviceViewModel> audioDevices = new List<AudioDeviceViewModel>();
            // DeviceState.All also returns disabled and unplugged endpoints; they are listed too
            // when a waveIn name matches.
            foreach (MMDevice device in new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.All))
            {
                // A failure on one endpoint, for example while reading its properties, skips that
                // endpoint and the loop continues with the next.
                try
                {
                    for (int n = 0; n < WaveInEvent.DeviceCount; n++)
                    {
                        var capabilities = WaveInEvent.GetCapabilities(n);
                        // Prefix match, so one endpoint that matches several waveIn devices is
                        // listed once per match, each with its own Index.
                        if (device.FriendlyName.StartsWith(capabilities.ProductName))
                        {
                            AudioDeviceViewModel audioDeviceViewModel = new AudioDeviceViewModel()
                            {
                                ThisDevice = device,
                                Description = device.FriendlyName,
                                Index = n
                            };
                            audioDevices.Add(audioDeviceViewModel);
                        }
                    }
                }
                catch (Exception ex)
                { }
            }

            // Bound properties and the collection are set on the UI thread because this method
            // runs on a worker task.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (audioDevices.Count == 0)
                {
                    // Placeholder entry keeps the combo box non-empty; its Index stays 0 and
                    // ThisDevice stays null, and AudioIsEnable false marks it as not usable.
                    AudioDeviceViewModel audio = new AudioDeviceViewModel
                    {
                        Description = Common.Core.LanguageHelper.GetValue("NullCaptureDevice")
                    };
                    AudioIsEnable = false;
                    SelectedAudioDevice = audio;
                    audioDevices.Add(audio);
                }
                else
                {
                    AudioIsEnable = true;
                    SelectedAudioDevice = audioDevices[0];
                }
                // The collection is replaced as a whole rather than edited, so bindings get one
                // change notification.
                AudioDeviceViewModels = new ObservableCollection<AudioDeviceViewModel>(audioDevices);
            }));
        }

        public RelayCommand StartRecordCommand
        {
            get
            {
                // Each read of the property builds a new command; OnRecordingStopped and
                // ReStartRecordCommand also execute it directly.
                return new RelayCommand(() =>
                {
                    StartRecord = false;
                    PauseRecord = true;
                    // Resume path: the device never stopped during the pause, so only the clock
                    // and the state need restarting and the same file continues.
                    if (recorderState == RecorderState.Paused)
                    {
                        stopwatch.Start();
                        recorderState = RecorderState.Recording;
                        return;
                    }
                    CreateWaveInDevice();
                    if (captureDevice == null)
                        return;
                    try
                    {
                        captureDeviceFileName = GetFileName();
                        // The writer uses the device's format, which CreateWaveInDevice copied
                        // from the loopback mix format, so written bytes need no conversion.
                        captureWriter = new WaveFileWriter(Path.Combine(App.Locator.Voice.SaveFolder, captureDeviceFileName), captureDevice.WaveFormat);
                        StartRecording();
                        // State changes only after StartRecording returns; any buffer delivered
                        // before this still sees NotRecording and is not written.
                        recorderState = RecorderState.Recording;
                        Task.Run(() =>
                        {
                            StartAction();
                        });
                    }
                    catch (Exception ex)
                    {
                        // Stop also cancels a clock loop left from an earlier start, if any.
                        Stop();
                        captureWriter = null;
                        MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace);
                    }
                });
            }
        }

        private void StartRecording()
        {
            try
            {
                captureDevice?.StartRecording();
            }
            catch (Exception ex)
            {
                // Closes the just-opened file before rethrowing, so the command's catch only has
                // to report the error.
                captureWriter?.Dispose();
                captureWriter = null;
                Stop();
                throw;
            }
        }

        private void Stop()
        {
            try
            {
                // State is cleared first so a buffer still in flight is not written after the stop
                // request.
                recorderState = RecorderState.NotRecording;
                // StopRecording leads to RecordingStopped, where the writer and device are
                // disposed; the file is not finished until that handler runs.
                captureDevice?.StopRecording();
                cancellationToken?.Cancel();
            }
            catch (Exception ex)
            {
                captureWriter = null;
            }
        }

        private void Pause()
        {
            // The stopwatch is not stopped here; StartAction sees PauseRecord false on its next
            // pass, within about 500 ms, and stops it.
            StartRecord = true;
            PauseRecord = false;
            recorderState = RecorderState.Paused;
        }

        private string GetFileName()
        {
            // Names have one-second resolution, so two fresh starts within the same second produce
            // the same name.
            return $"{DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")}.wav";
        }

        private void CreateWaveInDevice()
        {
            try
            {
                captureDevice = new WaveInEvent()
                {
                    DeviceNumber = SelectedAudioDevice.Index
                };
                // The loopback capture is opened only to read the default render device's mix
                // format and is disposed at once; the microphone is then recorded in that format.
                using (var loopbackCapture = new WasapiLoopbackCapture())
                    captureDevice.WaveFormat = loopbackCapture.WaveFormat;
                captureDevice.DataAvailable += OnDataAvailable;
                captureDevice.RecordingStopped += OnRecordingStopped;
            }
            catch
            {
                // A null device makes StartRecordCommand return without opening a file.
                captureDevice = null;
            }
        }

        private void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            // Disposing the writer completes the WAV header; both objects are nulled so the next
            // start creates new ones.
            captureWriter?.Dispose();
            captureWriter = null;
            captureDevice?.Dispose();
            captureDevice = null;
            // Restart happens here, after the old file is closed, so the new start gets a new file
            // name and a new clock loop.
            if (restartRecord)
            {
                restartRecord = false;
                StartRecordCommand.Execute(null);
            }
        }

        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            try
            {
                if (recorderState == RecorderState.Recording)
                {
                    captureWriter.Write(e.Buffer, 0, e.BytesRecorded);
                    long lSum = 0;
                    // Squares raw bytes rather than decoded samples.
                    for (int i = 0; i < e.BytesRecorded; i++)
                        lSum += e.Buffer[i] * e.Buffer[i];

                    var avg = (double)lSum / e.BytesRecorded;
                    // The threshold is on the mean square of the bytes: 10^4.3 is about 19953, so
                    // bytes all equal to 128 give 16384, about 42.1 dB, and ShowVoice false, while
                    // bytes all 200 give 40000, about 46.0 dB, and true; an empty buffer gives
                    // 0/0, NaN, so the test is false.
                    if (10 * Math.Log10(avg) > 43)
                    {
                        //show voice record
                        ShowVoice = true;
                    }
                    else
                    {
                        ShowVoice = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any write or level failure stops the whole recording rather than skipping the
                // buffer.
                Stop();
            }
        }

        private void StartAction()
        {
            try
            {
                // The stopwatch measures recorded time only: it runs while PauseRecord is true and
                // is stopped when a pause is seen.
                var watch = stopwatch = new System.Diagnostics.Stopwatch();
                watch.Start();
                var token = cancellationToken = new CancellationTokenSource();
                // Ends on cancellation or when 60000 ms of unpaused time have elapsed, polling
                // every 500 ms.
                while (!token.IsCancellationRequested && watch.ElapsedMilliseconds < 60000)
                {
                    if (PauseRecord)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            // RecordTime is a bound property, so it is set on the UI thread.
                            RecordTime = watch.Elapsed;
                        }));
                    }
                    else
                    {
                        watch.Stop();
                    }
                    Thread.Sleep(500);
                }
                watch.Stop();
                // At the cap the recording itself is stopped, which finishes the file.
                if (!token.IsCancellationRequested)
                    Stop();
            }
            catch (Exception ex)
            {
                // Errors in the loop close any open file instead of leaving it locked.
                captureWriter?.Dispose();
                captureWriter = null;
                speakerWriter?.Dispose();
                speakerWriter = null;
            }
        }

        public RelayCommand PauseRecordCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Pause();
                });
            }
        }

        public RelayCommand ReStartRecordCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Stops the current recording and starts a new one, with a new file and a new
                    // stopwatch from zero; a running device is first let finish its file.
                    restartRecord = captureDevice != null;
                    // When a device exists, OnRecordingStopped performs the new start after Stop;
                    // otherwise it is started straight away below.
                    Stop();
                    if (!restartRecord)
                        StartRecordCommand.Execute(null);
                });
            }
        }

        public RelayCommand CancelCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Stop();
                    // The file is deleted only when RecordTime is non-zero, that is once the clock
                    // loop has updated it at least once.
                    if (RecordTime != TimeSpan.Zero)
                    {
                        Task.Run(() =>
                        {
                            // The short delay gives RecordingStopped time to dispose the writer,
                            // which holds the file open, before deletion.
                            Thread.Sleep(100);
                            File.Delete(Path.Combine(App.Locator.Voice.SaveFolder, captureDeviceFileName));
                        });
                    }
                });
            }
        }

        public RelayCommand ConfirmCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Confirming keeps the file; it is closed in OnRecordingStopped.
                    Stop();
                });
            }
        }
    }
}
