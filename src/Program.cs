/*
 * Reads a line-based settings file and builds one encoded video with a bundled ffmpeg.exe, either
 * from an AVI or from a folder of numbered frames, each with an optional WAV. It then copies the
 * lowest-numbered frame out as a thumbnail, and writes an empty marker file only when ffmpeg exits
 * with 0. Main parses MergeInfo.ini and sets the shared Vars.logpath, then picks MergeVideo or
 * MergeImageSequence. Both build an ffmpeg argument string with GetCodecArg and pass it to
 * FFmpeg_runner.RunFfmpeg, which echoes ffmpeg's output to the console and to the log at
 * Vars.logpath, so that field must be set before any merge runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Merger
{
    class Program
    {
        /// <summary>
        /// Results reach the caller only through files: the log in the destination and, when result
        /// is 0, an empty file in the application's base directory named from info[1] plus a fixed
        /// suffix. The thumbnail copy runs after either merge whatever its result.
        /// </summary>
        static void Main(string[] args)
        {
            // Entries are positional, in this order: mode, name, source folder, destination
            // folder, extension, fps, codec, frame count, video bitrate, audio bitrate and sample
            // rate; lines after the eleventh are ignored.
            string[] info = File.ReadAllLines("MergeInfo.ini", Encoding.UTF8);

            if (info.Length < 11)
            {
                Console.WriteLine("MergeInfo.ini is missing data.");
                return;
            }

            string mergeMode = info[0].Trim();
            string fuckedName = info[1].Trim(); // Fucked name is for identifying the files made by this program
            string source = info[2].Trim();
            string destination = info[3].Trim();
            // Lower-cased so the ".webm" tests in GetCodecArg and in the audio codec choice match
            // however the ini spells it; the value keeps its leading dot.
            string ext = info[4].Trim().ToLower();
            // The numeric entries go through int.Parse, which throws on non-numeric text instead
            // of printing a message like the length check above.
            int fps = int.Parse(info[5].Trim());
            // GetCodecArg compares against lower-case names, so this lower-casing lets "VP9"
            // select the same encoder as "vp9".
            string vCodec = info[6].Trim().ToLowerInvariant();
            int total = int.Parse(info[7].Trim());
            int videoBitrate = int.Parse(info[8].Trim());
            int audioBitrate = int.Parse(info[9].Trim());
            int audioSampleRate = int.Parse(info[10].Trim());
            // Drops the last nine characters: "clip123456789" (13 characters) gives "clip", which
            // names the output video and the thumbnail. A name shorter than nine characters throws
            // ArgumentOutOfRangeException.
            string unfuckedName = fuckedName.Substring(0, fuckedName.Length - 9);
            Directory.CreateDirectory(destination);
            // The log keeps the full name plus the extension, e.g. "clip123456789.mp4.log".
            // RunFfmpeg opens it without append, so each run replaces the previous log.
            Vars.logpath = Path.Combine(destination, fuckedName + ext + ".log");
            // Where we move the first frame to, to create the thumbnail
            string thumbnailFolder = Path.Combine(destination, "thumbnails");
            if (!Directory.Exists(thumbnailFolder))
            {
                Directory.CreateDirectory(thumbnailFolder);
            }

            // Stays nonzero unless a merge runs and ffmpeg exits with 0.
            int result = 1;
            if (mergeMode == "Video")
            {
                // Even in this mode the thumbnail is taken from the folder source/name, so
                // GetLowestNumericFile throws DirectoryNotFoundException when that folder is
                // absent.
                result = MergeVideo(source, destination, fuckedName, ext, vCodec, fps, videoBitrate, unfuckedName, audioBitrate, audioSampleRate);
                // now do thumbnail stuff
                string lowestFile = FileHelpers.GetLowestNumericFile(Path.Combine(source, fuckedName));
                // Overwrites any earlier thumbnail. The lowest-numbered file is picked whatever
                // its extension, but it is always saved under a .jpg name.
                File.Copy(Path.Combine(source, fuckedName, lowestFile),
                Path.Combine(thumbnailFolder, unfuckedName + ".jpg"),
                true);
            }
            else if (mergeMode == "ImageSequence")
            {
                // total is read from the ini only for this mode, where it sets how many frame
                // slots go into the concat list.
                result = MergeImageSequence(source, destination, fuckedName, ext, vCodec, fps, total, videoBitrate, unfuckedName, audioBitrate, audioSampleRate);
                // now do the same thumbnail stuff
                string lowestFile = FileHelpers.GetLowestNumericFile(Path.Combine(source, fuckedName));
                File.Copy(Path.Combine(source, fuckedName, lowestFile),
                Path.Combine(thumbnailFolder, unfuckedName + ".jpg"),
                true);
            }
            else
            {
                // An unknown mode leaves result at 1, so no marker file is written.
                Console.WriteLine($"Unknown MergeMode: {mergeMode}");
            }
            // Tell the program this worked.
            if (result == 0)
                File.Create(Path.Combine(AppContext.BaseDirectory, fuckedName + "TEMP_MPY_wvf_snd.mp3.log")).Close();
        }

        /// <summary>
        /// Returns 1 without starting ffmpeg when source/name.avi is missing; otherwise returns
        /// ffmpeg's exit code. The WAV is optional.
        /// </summary>
        static int MergeVideo(string src, string dst, string name, string ext, string vCodec, int fps, int videoBitrate, string unfuckedName, int audioBitrate, int audioSampleRate)
        {
            string inputVideo = Path.Combine(src, name + ".avi");
            string inputAudio = Path.Combine(src, name + ".wav");
            // ext is appended with no separator, so it must carry its own dot (".webm"), as it
            // does in the log name in Main.
            string output = Path.Combine(dst, unfuckedName + ext);
            if (!File.Exists(inputVideo))
            {
                Console.WriteLine($"Missing video file: {inputVideo}");
                return 1;
            }

            string vcodecArg = GetCodecArg(ext, vCodec);
            // A bitrate of zero or less leaves out -b:v, and the audio line below leaves out -b:a
            // the same way, so ffmpeg picks its own rate.
            string videoRateArg = videoBitrate > 0 ? $"-b:v {videoBitrate}" : string.Empty;
            string audioRateArg = audioBitrate > 0 ? $"-b:a {audioBitrate}" : string.Empty;
            // With a WAV it becomes the second input, encoded as libvorbis for .webm and as aac
            // otherwise, and resampled; -shortest ends the output at the shorter stream. Without
            // one, no audio options are passed. -y overwrites an existing output.
            string ffmpegArgs = File.Exists(inputAudio)
                ? $"-y -i \"{inputVideo}\" -i \"{inputAudio}\" {vcodecArg} {videoRateArg} -r {fps} -c:a {(ext == ".webm" ? "libvorbis" : "aac")} {audioRateArg} -ar {audioSampleRate} -shortest \"{output}\""
                : $"-y -i \"{inputVideo}\" {vcodecArg} {videoRateArg} -r {fps} \"{output}\"";

            return FFmpeg_runner.RunFfmpeg(ffmpegArgs, "Merging video", Vars.logpath);
        }

        /// <summary>
        /// Expects frames named 0.jpg to (total-1).jpg in source/name and feeds them to ffmpeg
        /// through a concat list at fps frames per second. Returns 1 when the folder is missing;
        /// otherwise returns ffmpeg's exit code.
        /// </summary>
        static int MergeImageSequence(string src, string dst, string name, string ext, string vCodec, int fps, int total, int videoBitrate, string unfuckedName, int audioBitrate, int audioSampleRate)
        {
            string folder = Path.Combine(src, name);

            if (!Directory.Exists(folder))
            {
                Console.WriteLine($"Frame folder not found: {folder}");
                return 1;
            }

            // GetTempFileName creates an empty file in the temp folder; it is deleted once ffmpeg
            // returns.
            string listFile = Path.GetTempFileName();
            string lastValidPath = string.Empty;
            using (var writer = new StreamWriter(listFile))
            {
                // A missing frame repeats the last frame that existed, and slots before the first
                // existing frame are skipped. With total 4 and only 1.jpg and 3.jpg present, the
                // list reads 1, 1, 3, so there are three entries and the output is one frame
                // shorter than total.
                for (int i = 0; i < total; i++)
                {
                    string framePath = Path.Combine(folder, $"{i}.jpg");

                    if (File.Exists(framePath))
                    {
                        lastValidPath = framePath;
                    }

                    if (lastValidPath != string.Empty)
                    {
                        // The concat demuxer reads single-quoted paths, so each embedded quote
                        // becomes '\'' to end the quote, add an escaped quote and reopen it.
                        writer.WriteLine($"file '{lastValidPath.Replace("'", "'\\''")}'");
                    }
                }
            }

            string inputAudio = Path.Combine(src, name + ".wav");
            string output = Path.Combine(dst, unfuckedName + ext);
            string vcodecArg = GetCodecArg(ext, vCodec);
            string videoRateArg = videoBitrate > 0 ? $"-b:v {videoBitrate}" : string.Empty;
            string audioRateArg = audioBitrate > 0 ? $"-b:a {audioBitrate}" : string.Empty;
            // -r placed before -i sets the rate of the concat input, so each list entry lasts one
            // frame at fps. -safe 0 lets the list hold absolute paths.
            string ffmpegArgs = File.Exists(inputAudio)
                ? $"-y -r {fps} -f concat -safe 0 -i \"{listFile}\" -i \"{inputAudio}\" {vcodecArg} {videoRateArg} -c:a {(ext == ".webm" ? "libvorbis" : "aac")} {audioRateArg} -ar {audioSampleRate} -shortest \"{output}\""
                : $"-y -r {fps} -f concat -safe 0 -i \"{listFile}\" {vcodecArg} {videoRateArg} \"{output}\"";

            int exitCode = FFmpeg_runner.RunFfmpeg(ffmpegArgs, "Building video from image sequence", Vars.logpath);
            File.Delete(listFile);
            return exitCode;
        }

        /// <summary>
        /// Only .webm combined with one of the four names gets an explicit encoder. Any other pair,
        /// such as (".mp4", "vp9"), returns an empty string and leaves the encoder to ffmpeg's
        /// default for the output extension.
        /// </summary>
        static string GetCodecArg(string ext, string cdc)
        {
            // note for AV1, cdc is aom-av1 because im too lazy to rename it
            if (ext == ".webm" && cdc == "vp8") return "-c:v libvpx";
            if (ext == ".webm" && cdc == "vp9") return "-c:v libvpx-vp9";
            if (ext == ".webm" && cdc == "aom-av1") return "-c:v libaom-av1";
            if (ext == ".webm" && cdc == "svt-av1") return "-c:v libsvtav1";
            return "";
        }

        /// <summary>
        /// Names must match exactly and are case-sensitive. Any other string gives 6000, which lies
        /// between "slow" and "slower" and is not the value of any preset.
        /// </summary>
        static int GetBitrateFromPreset(string preset)
        {
            switch (preset)
            {
                case "ultrafast": return 150;
                case "veryfast": return 300;
                case "fast": return 1000;
                case "medium": return 2500;
                case "slow": return 4500;
                case "slower": return 6500;
                case "veryslow": return 10000;
                default: return 6000;
            }
        }

        /// <summary>
        /// Returns strings carrying a "k" suffix, ready for an ffmpeg option; an unknown preset
        /// gives "32k", the same as "fast".
        /// </summary>
        static string GetAudioBitrateFromPreset(string preset)
        {
            switch (preset)
            {
                case "ultrafast": return "16k";
                case "veryfast": return "24k";
                case "fast": return "32k";
                case "medium": return "40k";
                case "slow": return "48k";
                case "slower": return "56k";
                case "veryslow": return "64k";
                default: return "32k";
            }
        }

        /// <summary>
        /// "slow" and every preset above it share 48000; an unknown preset gives 16000, the same as
        /// "fast".
        /// </summary>
        static int GetAudioSampleRateFromPreset(string preset)
        {
            switch (preset)
            {
                case "ultrafast": return 8000;
                case "veryfast": return 12000;
                case "fast": return 16000;
                case "medium": return 24000;
                case "slow": return 48000;
                case "slower": return 48000;
                case "veryslow": return 48000;
                default: return 16000;
            }
        }
        public static class FileHelpers
        {
            /// <summary>
            /// Finds the file in the specified folder (top-level only) whose name is numeric
            /// and has the smallest numeric value. Returns the file name (not the full path).
            /// If no matching file is found, returns null.
            /// </summary>
            /// <param name="folderPath">Path to the folder to inspect.</param>
            /// <returns>File name of the lowest numeric file, or null if none found.</returns>
            /// <exception cref="ArgumentException">Thrown when folderPath is null or empty.</exception>
            /// <exception cref="System.IO.DirectoryNotFoundException">Thrown when the folder does not exist.</exception>
            public static string GetLowestNumericFile(string folderPath)
            {
                if (string.IsNullOrWhiteSpace(folderPath))
                    throw new ArgumentException("Folder path cannot be null or whitespace.", nameof(folderPath));

                if (!Directory.Exists(folderPath))
                    throw new DirectoryNotFoundException("Folder not found: " + folderPath);

                // Matches start-of-string digits followed by a dot and an extension (e.g. "%d.jpg")
                var regex = new Regex(@"^(\d+)\.[^.]+$", RegexOptions.IgnoreCase);

                // Only whole names made of digits, a dot and one extension count: "7.jpg" matches,
                // while "7.tmp.jpg" and "img7.jpg" do not. The sort is numeric, so from "10.jpg",
                // "9.jpg" and "2.png" the result is "2.png". A digit run too large for int throws
                // OverflowException.
                var files = Directory
                    .EnumerateFiles(folderPath)
                    .Select(Path.GetFileName)
                    .Select(name => new { Name = name, Match = regex.Match(name) })
                    .Where(x => x.Match.Success)
                    .Select(x => new { x.Name, Number = int.Parse(x.Match.Groups[1].Value) })
                    .OrderBy(x => x.Number);

                // An empty folder, or one with no matching names, yields null. Equal numbers such
                // as "1.jpg" and "01.jpg" keep enumeration order, because OrderBy is stable.
                var lowest = files.FirstOrDefault();
                return lowest?.Name;
            }

            /// <summary>
            /// Deletes folderPath/name recursively, with its frames, and also folderPath/name.wav.
            /// Each step is skipped when its target is absent, so repeated calls do nothing more.
            /// </summary>
            public static void CleanTempFiles(string folderPath, string fuckedfilename)
            {
                // Delete the folder that was saved
                if (Directory.Exists(Path.Combine(folderPath, fuckedfilename)))
                {
                    Directory.Delete(Path.Combine(folderPath, fuckedfilename), true);
                }
                // Delete the wav file that was saved
                if (File.Exists(Path.Combine(folderPath, fuckedfilename + ".wav")))
                {
                    File.Delete(Path.Combine(folderPath, fuckedfilename + ".wav"));
                }
            }

        }

        public class FFmpeg_runner
        {
            /// <summary>
            /// Returns ffmpeg's exit code, 69 when ffmpeg.exe is missing, or 69420 when
            /// Process.Start returns null.
            /// </summary>
            public static int RunFfmpeg(string arguments, string task, string logPath)
            {
                // The log is opened before the executable check, so it is emptied even when ffmpeg
                // never runs.
                using (var logWriter = new StreamWriter(logPath, false) { AutoFlush = true }) //I love AutoFlush, I love it so much, fixed alot of problems. Thank you.
                {
                    // ffmpeg.exe must sit in the application's base directory; PATH is not
                    // searched.
                    string ffmpegPath = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");

                    if (!File.Exists(ffmpegPath))
                    {
                        Console.WriteLine("ffmpeg.exe is missing.");
                        return 69;
                    }

                    // Start the FFmpeg process
                    var processInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    using (var process = System.Diagnostics.Process.Start(processInfo))
                    {
                        if (process == null)
                        {
                            return 69420;
                        }

                        // Capture and log output
                        process.OutputDataReceived += (s, e) =>
                        {
                            // ffmpeg writes its progress and messages to stderr, so most log lines
                            // come through the second handler. Empty lines, and the null that
                            // marks the end of a stream, are skipped.
                            if (!string.IsNullOrEmpty(e.Data))
                            {
                                Console.WriteLine(e.Data); // Print to console
                                // Both handlers can run at the same time on thread-pool threads,
                                // so one StreamWriter must not be written from both at once.
                                lock (logWriter) // Ensure thread safety
                                {
                                    logWriter.WriteLine(e.Data); // Write to log file
                                }
                            }
                        };

                        process.ErrorDataReceived += (s, e) =>
                        {
                            if (!string.IsNullOrEmpty(e.Data))
                            {
                                Console.WriteLine(e.Data); // Print error to console
                                lock (logWriter) // Ensure thread safety
                                {
                                    logWriter.WriteLine(e.Data); // Write error to log file
                                }
                            }
                        };

                        // Reading starts only after both handlers are attached. Draining both
                        // pipes keeps ffmpeg from blocking on a full output buffer.
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                        // The parameterless WaitForExit also waits for the redirected streams to
                        // finish, so every line is logged before logWriter is disposed.
                        process.WaitForExit();

                        return process.ExitCode;
                    }
                }

            }
        }

        public class Vars
        {
            /// <summary>
            /// Empty until Main sets it; a StreamWriter given an empty path throws
            /// ArgumentException.
            /// </summary>
            public static string logpath = "";
        }

    }
}
