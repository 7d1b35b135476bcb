/*
 * Integration tests that make inputs with ffmpeg in a fresh temporary folder, write a
 * MergeInfo.ini there and run Merger.dll under dotnet with that folder as its working directory.
 * They then check the results with ffprobe and file comparisons. Each test instance gets its own
 * folder from the field initializer, and Dispose deletes it. The marker file sits beside the test
 * binaries and not in that folder, so each test deletes it first and then asserts whether the
 * merge created it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Merger.Tests
{
    /// <summary>
    /// Runs the built Merger as the recorder does: a process whose working directory holds a
    /// MergeInfo.ini, on inputs made here with the same ffmpeg.
    /// </summary>
    public class MergerTests : IDisposable
    {
        const string Name = "Clip_2026-12-13_20-15-03";
        const string ShortName = "Clip_2026-12-13";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own unique folder and
        /// no inputs or outputs leak between tests.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("merger").FullName;
        readonly string marker = Path.Combine(AppContext.BaseDirectory, Name + "TEMP_MPY_wvf_snd.mp3.log");
        /// <summary>
        /// The getter creates the folder on every read, so it exists before the child process
        /// starts and before the emptiness check.
        /// </summary>
        string Tmp => Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string Run(string workDir, string file, params string[] args)
        {
            var info = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Pointing TMPDIR at the tmp folder lets a test assert that the merge left no
            // temporary files behind.
            info.Environment["TMPDIR"] = Tmp;
            using (var process = Process.Start(info))
            {
                // Stderr is drained asynchronously while stdout is read, so neither pipe can fill
                // up and block the child process. Only stdout is returned.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                error.Wait();
                return output;
            }
        }

        string Merge(params string[] ini)
        {
            File.WriteAllLines(Path.Combine(dir, "MergeInfo.ini"), ini);
            return Run(dir, "dotnet", Path.Combine(AppContext.BaseDirectory, "Merger.dll"));
        }

        string[] Ini(string mode, string ext, string codec, int audioBitrate, int audioSampleRate)
        {
            // Values are written one per line in this positional order. The three-line file in
            // ChecksReportWhatIsMissing is rejected as missing data.
            return new[] { mode, Name, dir, Path.Combine(dir, "out"), ext, "10", codec, "20", "0", audioBitrate.ToString(), audioSampleRate.ToString() };
        }

        void Ffmpeg(string lavfi, params string[] output)
        {
            Run(dir, "ffmpeg", new[] { "-v", "error", "-y", "-f", "lavfi", "-i", lavfi }.Concat(output).ToArray());
        }

        void MakeInputs()
        {
            Directory.CreateDirectory(Path.Combine(dir, Name));
            // This writes 20 frames at rate 10, numbered 0.jpg to 19.jpg. The sine tone below
            // lasts 3 seconds.
            Ffmpeg("testsrc=size=128x96:rate=10", "-frames:v", "20", "-start_number", "0", Path.Combine(Name, "%d.jpg"));
            Ffmpeg("sine=frequency=440:duration=3", Name + ".wav");
        }

        string Probe(string file, params string[] args)
        {
            // csv=p=0 prints bare values, with one line per stream, so several streams compare as
            // newline-joined text.
            return Run("", "ffprobe", new[] { "-v", "error", "-of", "csv=p=0" }.Concat(args).Append(file).ToArray()).Trim();
        }

        [Fact]
        public void ImageSequenceFillsGapsAndWritesVideoLogThumbnailAndMarker()
        {
            MakeInputs();
            // Removing 0.jpg and 5.jpg leaves 18 files in the range 1 to 19. The expected count of
            // 19 frames therefore requires the gap at 5 to be filled, and 1.jpg becomes the lowest
            // frame used as the thumbnail.
            File.Delete(Path.Combine(dir, Name, "0.jpg"));
            File.Delete(Path.Combine(dir, Name, "5.jpg"));
            File.Delete(marker);

            Merge(Ini("ImageSequence", ".webm", "vp8", 0, 44100));

            // The output and thumbnail are named with ShortName, while the log keeps the full
            // Name.
            string output = Path.Combine(dir, "out", ShortName + ".webm");
            Assert.Equal("19", Probe(output, "-count_frames", "-select_streams", "v:0", "-show_entries", "stream=nb_read_frames"));
            Assert.Equal("vp8,video\nvorbis,audio", Probe(output, "-show_entries", "stream=codec_name,codec_type"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, Name, "1.jpg")),
                File.ReadAllBytes(Path.Combine(dir, "out", "thumbnails", ShortName + ".jpg")));
            Assert.Contains("Input #0", File.ReadAllText(Path.Combine(dir, "out", Name + ".webm.log")));
            Assert.Empty(Directory.GetFileSystemEntries(Tmp));
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void VideoJoinsAviAndWav()
        {
            MakeInputs();
            Ffmpeg("testsrc=size=128x96:rate=10", "-t", "2", "-c:v", "mpeg4", Name + ".avi");

            File.Delete(marker);

            Merge(Ini("Video", ".mp4", "vp9", 0, 48000));

            string output = Path.Combine(dir, "out", ShortName + ".mp4");
            Assert.Equal("video\naudio", Probe(output, "-show_entries", "stream=codec_type"));
            Assert.Equal("aac", Probe(output, "-select_streams", "a", "-show_entries", "stream=codec_name"));
            Assert.True(File.Exists(Path.Combine(dir, "out", "thumbnails", ShortName + ".jpg")));
            Assert.True(File.Exists(marker));

            File.Delete(marker);
            // Emptying the video file makes the second merge fail, and the test expects that
            // failure to write no marker.
            File.WriteAllText(Path.Combine(dir, Name + ".avi"), "");
            Merge(Ini("Video", ".mp4", "vp9", 0, 48000));
            Assert.False(File.Exists(marker));
        }

        [Fact]
        public void ChecksReportWhatIsMissing()
        {
            File.Delete(marker);
            Assert.Contains("MergeInfo.ini is missing data.", Merge("ImageSequence", Name, dir));
            Assert.Contains("Unknown MergeMode: Slideshow", Merge(Ini("Slideshow", ".mkv", "vp8", 128000, 48000)));
            Assert.False(File.Exists(marker));
            // No inputs were made in this test, so each mode stops at its own check for a missing
            // input.
            Assert.Contains("Missing video file:", Merge(Ini("Video", ".mkv", "vp8", 128000, 48000)));
            Assert.Contains("Frame folder not found:", Merge(Ini("ImageSequence", ".mkv", "vp8", 128000, 48000)));
        }

        [Fact]
        public void LowestNumericFileSortsByValueAndIgnoresOtherNames()
        {
            foreach (string file in new[] { "10.jpg", "2.jpg", "1a.jpg", "thumb.jpg" })
            {
                File.WriteAllText(Path.Combine(dir, file), "");
            }
            // Names are compared by numeric value, so 2 beats 10. The names 1a.jpg and thumb.jpg
            // are skipped as non-numeric.
            Assert.Equal("2.jpg", Program.FileHelpers.GetLowestNumericFile(dir));

            File.Delete(Path.Combine(dir, "10.jpg"));
            File.Delete(Path.Combine(dir, "2.jpg"));
            // With only non-numeric names left, the helper returns null.
            Assert.Null(Program.FileHelpers.GetLowestNumericFile(dir));
        }
    }
}
