/*
 * Checks that OpenFileHelper writes the save folder to a file and reads it back, and returns null
 * before the file exists. Also checks that LanguageHelper finds the English text for three
 * resource keys.
 */
using Common.Core;
using System;
using System.IO;
using Xunit;

namespace VoiceChanger.Tests
{
    public class CommonCoreTests
    {
        [Fact]
        public void SaveFolderIsKeptBetweenStarts()
        {
            // A new GUID name means the file cannot exist yet, so the first Load must return null.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
            Assert.Null(OpenFileHelper.Load(file));

            OpenFileHelper.Save(file, new BinaryFile { Path = @"C:\Users\me\Music\Voices" });

            Assert.Equal(@"C:\Users\me\Music\Voices", OpenFileHelper.Load(file).Path);
            File.Delete(file);
        }

        [Fact]
        public void EveryKeyTheProgramShowsHasAText()
        {
            Assert.Equal("No recording device found", LanguageHelper.GetValue("NullCaptureDevice"));
            Assert.Equal("Only MP3 and WAV files are supported", LanguageHelper.GetValue("RemindText"));
            Assert.Equal("Choose a voice before saving", LanguageHelper.GetValue("SelectedVoice"));
        }
    }
}
