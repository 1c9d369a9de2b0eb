/*
 * Drives the voice changer screen: the user loads an MP3 or WAV file or records one through a
 * dialog, previews it with a voice preset, and exports a processed WAV file. Three flags choose
 * the view mode, file input, recording, or neither, and are always set together. A single
 * EffectChain is shared by the playback graph and by the offline Process routine, so the slider
 * values heard in preview are the ones applied on export. The save folder is read from and written
 * to a small data file in the user's documents folder. Also defines the AudioInfo, RecorderState
 * and VoiceEnum types used here and by the recorder.
 */
using Common.Core;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using NAudio.Wave;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VoiceChanger.View;
using VoiceCore;
using VoiceCore.Audio;
using VoiceCore.Effects;

namespace VoiceChanger.ViewModel
{
    public class VoiceViewModel : ViewModelBase
    {
        private bool isVoiceDefault = true;
        private bool isRecording;
        private bool isAudioReader;
        private string saveFolder;
        private string saveFileName;
        private bool isChangerWaiting = true;
        private bool isChangerSuccess;
        /// <summary>
        /// The file chosen by dialog or drag-and-drop; StartChangerCommand processes its path.
        /// </summary>
        private AudioInfo audioInfo;

        /// <summary>
        /// Data file holding the chosen save folder; read in the constructor and rewritten by
        /// SelectedFolderCommand.
        /// </summary>
        private string binaryFilePath;
        private CancellationTokenSource cancellationToken;
        private System.Diagnostics.Stopwatch stopwatch;
        /// <summary>
        /// DefaultVoice makes Changer refuse to export; the play commands set the other values.
        /// </summary>
        private VoiceEnum voiceEnum;
        private AudioPlaybackGraph audioPlaybackGraph;
        /// <summary>
        /// The same chain instance is handed to the playback graph, so effects added to it later in
        /// InitEffect also change preview playback.
        /// </summary>
        private EffectChain effects;
        /// <summary>
        /// Created lazily on the first play command and added to the chain only once.
        /// </summary>
        private SuperPitch superPitch;
        private System.Collections.ObjectModel.ObservableCollection<VoiceCore.EffectSlider> effectSliders;

        public VoiceViewModel()
        {
            effects = new EffectChain();
            //audio outstream
            audioPlaybackGraph = new AudioPlaybackGraph(effects);
            effectSliders = new System.Collections.ObjectModel.ObservableCollection<VoiceCore.EffectSlider>();

            binaryFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "VoiceChanger.dat");
            // With no stored data the folder falls back to the user's music folder.
            Common.Core.BinaryFile binary = Common.Core.OpenFileHelper.Load(binaryFilePath);
            if (binary != null)
            {
                SaveFolder = binary.Path;
            }
            else
            {
                SaveFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            }
        }

        /// <summary>
        /// IsVoiceDefault, IsRecording and IsAudioReader act as one mode: Return, AudioReader and
        /// AudioRecord each set exactly one of them true.
        /// </summary>
        public bool IsVoiceDefault
        {
            get => isVoiceDefault;
            set => Set(ref isVoiceDefault, value);
        }

        public bool IsRecording
        {
            get => isRecording;
            set => Set(ref isRecording, value);
        }

        public bool IsAudioReader
        {
            get => isAudioReader;
            set => Set(ref isAudioReader, value);
        }

        public string SaveFolder
        {
            get => saveFolder;
            set => Set(ref saveFolder, value);
        }

        public string SaveFileName
        {
            get => saveFileName;
            set => Set(ref saveFileName, value);
        }

        public bool IsChangerWaiting
        {
            get => isChangerWaiting;
            set => Set(ref isChangerWaiting, value);
        }

        public bool IsChangerSuccess
        {
            get => isChangerSuccess;
            set => Set(ref isChangerSuccess, value);
        }

        public AudioInfo AudioInfo
        {
            get => audioInfo;
            set => Set(ref audioInfo, value);
        }

        public RelayCommand AddAudioFileCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Loading a new file clears the chosen voice, so a preset must be played again
                    // before export.
                    voiceEnum = VoiceEnum.DefaultVoice;
                    OpenFile();
                });
            }
        }

        public RelayCommand<DragEventArgs> DropAddFileCmd
        {
            get
            {
                return new RelayCommand<DragEventArgs>(async (arg) =>
                {
                    voiceEnum = VoiceEnum.DefaultVoice;
                    var extensions = new[] { ".mp3", ".wav" };
                    // Non-file drops are ignored.
                    if (!arg.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
                    string[] filePaths = (string[])arg.Data.GetData(System.Windows.DataFormats.FileDrop);
                    // The reminder is shown at most once per drop, for the first file with another
                    // extension; the check is case-insensitive through ToLower.
                    foreach (var filePath in filePaths)
                    {
                        var otherfile = new FileInfo(filePath);
                        if (!extensions.Contains(otherfile.Extension.ToLower()))
                        {
                            VoiceChanger.View.Remind remind = new View.Remind(LanguageHelper.GetValue("RemindText"))
                            {
                                Width = Application.Current.MainWindow.ActualWidth,
                                Height = Application.Current.MainWindow.ActualHeight,
                                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                                Owner = Application.Current.MainWindow,
                            };
                            remind.ShowDialog();
                            break;
                        }
                    }

                    if (filePaths.Length > 0)
                    {
                        // Only the first supported file is loaded; for a drop of a.txt and B.MP3
                        // the reminder appears and then B.MP3 is loaded.
                        for (int i = 0; i < filePaths.Count(); i++)
                        {
                            var dropFile = new FileInfo(filePaths[i]);
                            // 2147483648 bytes is 2 GiB; larger files are skipped.
                            if (extensions.Contains(dropFile.Extension.ToLower()) && dropFile.Length <= 2147483648)
                            {
                                AudioInfo = new AudioInfo()
                                {
                                    FileName = dropFile.Name,
                                    FilePath = dropFile.FullName
                                };
                                // Playback is stopped before loading so the previous file is not
                                // still playing.
                                audioPlaybackGraph?.Stop();
                                audioPlaybackGraph.LoadFile(dropFile.FullName);
                                AudioReader();
                                break;
                            }
                        }
                    }
                });
            }
        }

        private void OpenFile()
        {
            var openDialog = new Microsoft.Win32.OpenFileDialog();
            openDialog.Filter = "Supported Files (*.mp3;*.wav)|*.mp3;*.wav";
            openDialog.Multiselect = false;
            // Cancelling the dialog leaves the current file and mode unchanged.
            if (openDialog.ShowDialog() == true)
            {
                AudioInfo = new AudioInfo()
                {
                    FileName = openDialog.SafeFileName,
                    FilePath = openDialog.FileName
                };
                audioPlaybackGraph?.Stop();
                audioPlaybackGraph.LoadFile(openDialog.FileName);
                AudioReader();
            }
        }

        public RelayCommand ReSelectedFileCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Unlike AddAudioFileCommand, this keeps the chosen voice.
                    OpenFile();
                });
            }
        }

        public RelayCommand ReturnCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    audioPlaybackGraph?.Stop();
                    // Return also sends a null message under the "CancelReturn" token to any
                    // recipient registered for it.
                    Return();
                });
            }
        }

        public RelayCommand AudioRecordCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Record();
                });
            }
        }

        private void Record()
        {
            VoiceChanger.View.VoiceRecord record = new VoiceChanger.View.VoiceRecord
            {
                Width = Application.Current.MainWindow.ActualWidth,
                Height = Application.Current.MainWindow.ActualHeight,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            };
            // Recording mode and file name are taken only when the dialog returns true.
            if (record.ShowDialog() == true)
            {
                AudioRecord();
                SaveFileName = record.FileName;
                // Loading waits 500 ms on a background task; the recorder closes its file in its
                // RecordingStopped handler, which runs after it stops.
                Task.Run(async () =>
                {
                    await Task.Delay(500);
                    audioPlaybackGraph?.LoadFile(Path.Combine(SaveFolder, SaveFileName));
                });
            }
            // The voice is reset whether or not a recording was kept.
            voiceEnum = VoiceEnum.DefaultVoice;
        }

        private void Return()
        {
            IsVoiceDefault = true;
            IsRecording = false;
            IsAudioReader = false;
            Messenger.Default.Send<object>(null, "CancelReturn");
        }

        private void AudioReader()
        {
            IsVoiceDefault = false;
            IsRecording = false;
            IsAudioReader = true;
        }

        private void AudioRecord()
        {
            IsVoiceDefault = false;
            IsRecording = true;
            IsAudioReader = false;
        }

        /// <summary>
        /// Each play command sets voiceEnum and then the second effect slider: default 0, voice 1
        /// -4, voice 2 -2, voice 3 2, voice 4 4, voice 5 6.
        /// </summary>
        public RelayCommand DefaultPlayCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    voiceEnum = VoiceEnum.DefaultVoice;
                    InitEffect(() =>
                    {
                        effectSliders[1].SliderValue = 0;
                    });
                });
            }
        }

        public RelayCommand PlayVoice1Command
        {
            get
            {
                return new RelayCommand(() =>
                {
                    voiceEnum = VoiceEnum.BoyVoice1;
                    InitEffect(() =>
                    {
                        effectSliders[1].SliderValue = -4;
                    });
                });
            }
        }

        public RelayCommand PlayVoice2Command
        {
            get
            {
                return new RelayCommand(() =>
                {
                    voiceEnum = VoiceEnum.BoyVoice2;
                    InitEffect(() =>
                    {
                        effectSliders[1].SliderValue = -2;
                    });
                });
            }
        }

        public RelayCommand PlayVoice3Command
        {
            get
            {
                return new RelayCommand(() =>
                {
                    voiceEnum = VoiceEnum.GirlVoice1;
                    InitEffect(() =>
                    {
                        effectSliders[1].SliderValue = 2;
                    });
                });
            }
        }

        public RelayCommand PlayVoice4Command
        {
            get
            {
                return new RelayCommand(() =>
                {
                    voiceEnum = VoiceEnum.GirlVoice2;
                    InitEffect(() =>
                    {
                        effectSliders[1].SliderValue = 4;
                    });
                });
            }
        }

        public RelayCommand PlayVoice5Command
        {
            get
            {
                return new RelayCommand(() =>
                {
                    voiceEnum = VoiceEnum.GirlVoice3;
                    InitEffect(() =>
                    {
                        effectSliders[1].SliderValue = 6;
                    });
                });
            }
        }

        private void InitEffect(Action action)
        {
            // Every slider of the effect is wrapped once; the preset actions index
            // effectSliders[1], so the effect must expose at least two sliders.
            if (superPitch == null)
            {
                superPitch = new SuperPitch();
                effects.Add(superPitch);
                foreach (var item in superPitch.Sliders)
                {
                    EffectSlider effectSlider = new EffectSlider();
                    effectSlider.Initialize(item);
                    effectSlider.ValueChanged += OnSliderValueChanged;
                    effectSliders.Add(effectSlider);
                }
            }

            // With nothing loaded, the last recording in SaveFolder is loaded; SaveFileName must
            // already be set.
            if (!audioPlaybackGraph.FileLoaded)
            {
                audioPlaybackGraph.LoadFile(Path.Combine(SaveFolder, SaveFileName));
            }
            audioPlaybackGraph.Play();
            // The preset value is applied after playback starts; the slider change reaches the
            // effect through OnSliderValueChanged.
            action?.Invoke();
        }

        private void OnSliderValueChanged()
        {
            // Lets the effect recompute its internal parameters from the new slider values.
            superPitch.SliderChanged();
        }

        public RelayCommand ReStartRecordCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Return resets the mode first, then a new recording dialog is opened.
                    Return();
                    Record();
                });
            }
        }

        public RelayCommand SelectedFolderCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
                    if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        string folder = folderBrowserDialog.SelectedPath;
                        // A missing folder is created before it is stored.
                        if (!Directory.Exists(folder))
                        {
                            Directory.CreateDirectory(folder);
                        }
                        SaveFolder = folder;
                        // Persisting the folder lets the constructor restore it on the next start.
                        Common.Core.OpenFileHelper.Save(binaryFilePath, new Common.Core.BinaryFile() { Path = SaveFolder });
                    }
                });
            }
        }

        public RelayCommand OpenFileCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // In the default mode neither branch applies and an empty path is passed.
                    string file = string.Empty;
                    if (IsRecording)
                    {
                        file = Path.Combine(SaveFolder, SaveFileName);
                    }
                    else if (IsAudioReader)
                    {
                        file = AudioInfo.FilePath;
                    }
                    Common.Core.OpenFileHelper.OpenFileLocation(file);
                });
            }
        }

        public RelayCommand SaveCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Exports the recorded file; StartChangerCommand exports the loaded file
                    // instead.
                    Changer(Path.Combine(SaveFolder, SaveFileName));
                });
            }
        }

        private void Changer(string filePath)
        {
            // Export needs a loaded file and a chosen non-default voice; otherwise a reminder is
            // shown and nothing is written.
            if (!audioPlaybackGraph.FileLoaded || voiceEnum == VoiceEnum.DefaultVoice)
            {
                VoiceChanger.View.Remind remind = new View.Remind(LanguageHelper.GetValue("SelectedVoice"))
                {
                    Width = Application.Current.MainWindow.ActualWidth,
                    Height = Application.Current.MainWindow.ActualHeight,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                    Owner = Application.Current.MainWindow,
                };
                remind.ShowDialog();
                return;
            }

            IsChangerWaiting = true;
            IsChangerSuccess = false;

            VoiceChanger.View.Waiting waiting = new VoiceChanger.View.Waiting()
            {
                Width = Application.Current.MainWindow.ActualWidth,
                Height = Application.Current.MainWindow.ActualHeight,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            };
            // Preview playback is stopped so the export runs alone.
            audioPlaybackGraph?.Stop();
            Task.Run(async () =>
            {
                AudioFileReader audioFileReader = null;
                WaveFileWriter outFile = null;
                try
                {
                    // AudioFileReader yields float samples and the writer is created with its
                    // format, so samples are written without format change.
                    audioFileReader = new AudioFileReader(filePath);
                    // Output name is the current time to the second, in SaveFolder.
                    var outPath = Path.Combine(SaveFolder, $"{DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")}.wav");

                    outFile = new WaveFileWriter(outPath, audioFileReader.WaveFormat);

                    float[] buffer = new float[1024];
                    int samplesRead = 0;
                    while ((samplesRead = audioFileReader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The effect chain works in place over the whole 1024-float buffer; only
                        // the samplesRead floats just read are then written.
                        Process(buffer, 0, buffer.Length);
                        //write stream
                        outFile.WriteSamples(buffer, 0, samplesRead);
                    }

                    // Closing before the success flags makes the file complete when its folder is
                    // opened.
                    outFile.Close();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsChangerWaiting = false;
                        IsChangerSuccess = true;
                    });
                    Common.Core.OpenFileHelper.OpenFileLocation(outPath);
                    // The 2-second wait keeps the waiting dialog up with the success state before
                    // finally closes it.
                    await Task.Delay(2000);
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace);
                    });
                }
                finally
                {
                    // Both streams are disposed whether the export succeeded or failed.
                    outFile?.Dispose();
                    audioFileReader?.Dispose();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The dialog is closed on the UI thread, which ShowDialog keeps pumping.
                        waiting.Close();
                    });
                }
            });
            // ShowDialog blocks this command until the background task closes the dialog.
            waiting.ShowDialog();
        }

        public RelayCommand StartChangerCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Changer(AudioInfo.FilePath);
                });
            }
        }

        private void Process(float[] buffer, int offset, int count)
        {
            // Each enabled effect gets the block length once before its per-sample calls.
            foreach (Effect effect in effects.Where(e => e.Enabled))
            {
                effect.Block(count);
            }
            for (int n = 0; n < count; n++)
            {
                float sampleL = buffer[offset];
                float sampleR = sampleL;
                // The channel count comes from the playback graph's output stream; in stereo two
                // floats form one frame and n advances twice, so a 1024-float buffer gives 512
                // OnSample calls.
                if (audioPlaybackGraph.outStream.WaveFormat.Channels == 2)
                {
                    sampleR = buffer[offset + 1];
                    n++;
                }

                foreach (Effect effect in effects.Where(e => e.Enabled))
                {
                    effect.OnSample(ref sampleL, ref sampleR);
                }
                // In mono only the left result is written back; the right copy serves only as
                // input to OnSample.
                buffer[offset++] = sampleL;
                if (audioPlaybackGraph.outStream.WaveFormat.Channels == 2)
                {
                    buffer[offset++] = sampleR;
                }

            }
        }
    }

    /// <summary>
    /// File name for display and full path for loading and export.
    /// </summary>
    public class AudioInfo
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
    }

    /// <summary>
    /// States of VoiceRecordViewModel's recorder.
    /// </summary>
    public enum RecorderState
    {
        Recording,
        Paused,
        NotRecording
    }

    public enum VoiceEnum
    {
        /// <summary>
        /// DefaultVoice means no preset is chosen, and Changer refuses to export.
        /// </summary>
        DefaultVoice,
        BoyVoice1,
        BoyVoice2,
        GirlVoice1,
        GirlVoice2,
        GirlVoice3
    }
}
