/*
 * Holds one editing project's videos, subtitle files, images, cover and settings, and stores it as
 * indented UTF-8 JSON. Save and SaveAsync stamp ModifiedAt. When asked to bundle sources, they
 * move the target into a folder named after the file and copy the videos, images, cover and
 * subtitle files into its Sources folder. They then rewrite the video, image and cover paths to
 * relative ones before serializing. RestoreFilePaths turns relative paths back into full ones,
 * both after a bundled save and inside Load. A bundled save therefore leaves those in-memory items
 * pointing at the copies in Sources, not at the original files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using VideoSubtitleSynth.Utils;

namespace VideoSubtitleSynth.Models
{
    public class Project
    {
        public string Name { get; set; } = "未命名工程";
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// Both timestamps start at local time on construction; Load replaces them with the stored
        /// values when the JSON holds them.
        /// </summary>
        public DateTime ModifiedAt { get; set; } = DateTime.Now;
        public bool IsAutoPlay { get; set; } = false;  // 默认值为 false

        public List<VideoItem> VideoList { get; set; } = new List<VideoItem>();
        /// <summary>
        /// Holds subtitle lines grouped under a string key. The subtitle files on disk are tracked
        /// separately in SrtFilePathMap, whose values are the paths the save copies and the load
        /// resolves.
        /// </summary>
        public Dictionary<string, List<SrtItem>> SrtFiles { get; set; } = new Dictionary<string, List<SrtItem>>();
        public string CurrentSrtKey { get; set; } = "";
        public List<ImageItem> Images { get; set; } = new List<ImageItem>();

        public AppSettings Settings { get; set; } = new AppSettings();
        public int AdjustStepMs { get; set; } = 100;

        // 文件路径映射，用于保存相对路径
        public Dictionary<string, string> FilePathMap { get; set; } = new Dictionary<string, string>();

        // SRT文件路径映射，用于保存相对路径
        public Dictionary<string, string> SrtFilePathMap { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The cover's ImagePath is copied, relativized and restored by the same steps as the
        /// entries in Images.
        /// </summary>
        public CoverSettings CoverSettings { get; set; } = new CoverSettings();

        public AdvancedSettings AdvancedSettings { get; set; } = new AdvancedSettings();

        /// <summary>
        /// Has no initializer, so it is 0 until set or loaded.
        /// </summary>
        public double MediaDurationSec { get; set; }

        /// <summary>
        /// With includeSourceFiles false, the JSON goes to filePath as is and every path is stored
        /// exactly as held. With it true, saving to folder/demo.proj creates folder/demo and writes
        /// folder/demo/demo.proj, with the sources under folder/demo/Sources.
        /// </summary>
        public void Save(string filePath, bool includeSourceFiles = false)
        {
            // 更新修改时间
            ModifiedAt = DateTime.Now;

            // 如果需要包含源文件，则创建对应的工程目录
            string finalFilePath = filePath;
            if (includeSourceFiles)
            {
                string projectNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
                // A null from GetDirectoryName falls back to empty, so the project folder is then
                // created relative to the current directory.
                string projectDirPath = Path.Combine(Path.GetDirectoryName(filePath) ?? string.Empty, projectNameWithoutExt);

                // 确保工程目录存在
                if (!Directory.Exists(projectDirPath))
                {
                    Directory.CreateDirectory(projectDirPath);
                }

                // 更新文件路径为新目录下的路径
                finalFilePath = Path.Combine(projectDirPath, Path.GetFileName(filePath));

                // 准备文件路径映射
                PrepareFilePathMap(finalFilePath);
            }

            // IncludeFields matches the options in Load, so public fields written here are read
            // back there.
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                IncludeFields = true  // 必须序列化字段
            };
            // 如果需要包含源文件，则复制文件到Sources目录
            if (includeSourceFiles)
            {
                // Blocks until every copy finishes. A failed copy surfaces from Wait as an
                // AggregateException, and the JSON is then never written.
                CopySourceFiles(finalFilePath);
            }

            // The JSON is written after the copy step, so the file holds the video, image and
            // cover paths relative to the project folder. In memory they are full paths again.
            string json = JsonSerializer.Serialize(this, options);
            File.WriteAllText(finalFilePath, json, Encoding.UTF8);
            // Only a bundled save needs this, because only the copy step made paths relative. It
            // resolves them against the same folder they were made relative to.
            if (includeSourceFiles) RestoreFilePaths(finalFilePath);
        }

        // 带进度的异步保存方法
        public async Task SaveAsync(string filePath, bool includeSourceFiles = false, IProgress<CopyProgressReport> progress = null)
        {
            // 更新修改时间
            ModifiedAt = DateTime.Now;

            // 如果需要包含源文件，则创建对应的工程目录
            string finalFilePath = filePath;
            // Runs the same steps as Save. The folder creation and PrepareFilePathMap run
            // synchronously before the first await; only the copying and the write are awaited.
            if (includeSourceFiles)
            {
                string projectNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
                string projectDirPath = Path.Combine(Path.GetDirectoryName(filePath) ?? string.Empty, projectNameWithoutExt);

                // 确保工程目录存在
                if (!Directory.Exists(projectDirPath))
                {
                    Directory.CreateDirectory(projectDirPath);
                }

                // 更新文件路径为新目录下的路径
                finalFilePath = Path.Combine(projectDirPath, Path.GetFileName(filePath));

                // 准备文件路径映射
                PrepareFilePathMap(finalFilePath);
            }

            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                IncludeFields = true  // 必须序列化字段
            };
            // 如果需要包含源文件，则异步复制文件到Sources目录
            if (includeSourceFiles)
            {
                // progress receives the reports from the copy loop; when no source file exists
                // there is nothing to copy and it receives none.
                await CopySourceFilesAsync(finalFilePath, progress);
            }

            string json = JsonSerializer.Serialize(this, options);
            // The write starts once copying is finished, as in Save.
            await File.WriteAllTextAsync(finalFilePath, json, Encoding.UTF8);
            if (includeSourceFiles) RestoreFilePaths(finalFilePath);
        }

        /// <summary>
        /// Exceptions from reading or parsing propagate to the caller. A document that deserializes
        /// to null, such as the literal null, yields a fresh default Project instead.
        /// </summary>
        public static Project Load(string filePath)
        {
            string json = File.ReadAllText(filePath, Encoding.UTF8);
            var options = new JsonSerializerOptions
            {
                IncludeFields = true  // 必须反序列化字段
            };
            Project project = JsonSerializer.Deserialize<Project>(json, options) ?? new Project();

            // 处理文件路径：检查相对路径并转换为绝对路径
            project.RestoreFilePaths(filePath);

            return project;
        }

        /// <summary>
        /// Rebuilds FilePathMap from scratch, mapping each source path to the path
        /// PathHelper.MakeRelativePath gives against the project folder. Videos, subtitles and the
        /// cover are mapped only when the file exists, and the first entry for a path wins. Images
        /// are mapped without an existence check, and a later duplicate overwrites the earlier
        /// entry. In a bundled save, CopySourceFilesAsync then replaces this map with one pointing
        /// into Sources.
        /// </summary>
        private void PrepareFilePathMap(string projectFilePath)
        {
            string projectDir = Path.GetDirectoryName(projectFilePath) ?? string.Empty;

            // 处理视频文件路径
            FilePathMap.Clear();
            foreach (var video in VideoList)
            {
                if (File.Exists(video.FilePath) && !FilePathMap.ContainsKey(video.FilePath)) // 检查是否已经存在映射
                {
                    string relativePath = PathHelper.MakeRelativePath(projectDir, video.FilePath);
                    FilePathMap[video.FilePath] = relativePath; // 使用绝对路径作为键
                }
            }

            // 处理SRT文件路径
            foreach (var srtPair in SrtFilePathMap) // 直接使用保存的SRT路径映射
            {
                // Only the values are used here; they are file paths, and the keys of
                // SrtFilePathMap play no part.
                string srtPath = srtPair.Value;       // SRT文件路径

                if (File.Exists(srtPath) && !FilePathMap.ContainsKey(srtPath))
                {
                    string relativePath = PathHelper.MakeRelativePath(projectDir, srtPath);
                    FilePathMap[srtPath] = relativePath; // 使用绝对路径作为键
                }
            }

            // 处理图片文件路径
            foreach (var image in Images)
            {
                string relativePath = PathHelper.MakeRelativePath(projectDir, image.FilePath);
                FilePathMap[image.FilePath] = relativePath; // 使用绝对路径作为键
            }

            // 处理封面图片路径
            if (this.CoverSettings != null && !string.IsNullOrEmpty(this.CoverSettings.ImagePath) &&
                File.Exists(this.CoverSettings.ImagePath) && !FilePathMap.ContainsKey(this.CoverSettings.ImagePath))
            {
                string relativePath = PathHelper.MakeRelativePath(projectDir, this.CoverSettings.ImagePath);
                FilePathMap[this.CoverSettings.ImagePath] = relativePath;
            }
        }

        private void CopySourceFiles(string projectFilePath)
        {
            // 同步方法，内部调用异步方法
            CopySourceFilesAsync(projectFilePath, null).Wait();
        }

        /// <summary>
        /// Collects copy jobs first, then copies them in order: videos, images, cover, subtitles.
        /// Sources that do not exist are skipped at collection time. Each job carries a setter that
        /// writes the new relative path back into its item. Subtitle jobs have no setter, so
        /// SrtFilePathMap keeps its full paths and only FilePathMap records where the copies went.
        /// </summary>
        private async Task CopySourceFilesAsync(string projectFilePath, IProgress<CopyProgressReport> progress = null)
        {
            string projectDir = Path.GetDirectoryName(projectFilePath) ?? string.Empty;
            string sourcesDir = Path.Combine(projectDir, "Sources");

            // 确保Sources目录存在
            if (!Directory.Exists(sourcesDir))
            {
                Directory.CreateDirectory(sourcesDir);
            }

            // 收集所有需要复制的文件
            List<(string sourcePath, string destPath, Action<string> updatePath)> filesToCopy = new List<(string, string, Action<string>)>();

            // 收集视频文件
            foreach (var video in VideoList)
            {
                if (File.Exists(video.FilePath))
                {
                    string fileName = Path.GetFileName(video.FilePath);
                    // The destination is chosen by file name. A second source with the same name
                    // from another folder gets a numbered name in the copy loop.
                    string destFilePath = Path.Combine(sourcesDir, fileName);

                    // 添加到复制列表，并创建路径更新委托
                    filesToCopy.Add((video.FilePath, destFilePath, (path) => { video.FilePath = path; }));
                }
            }

            // 收集图片文件
            foreach (var image in Images)
            {
                if (File.Exists(image.FilePath))
                {
                    string fileName = Path.GetFileName(image.FilePath);
                    string destFilePath = Path.Combine(sourcesDir, fileName);

                    // 添加到复制列表，并创建路径更新委托
                    filesToCopy.Add((image.FilePath, destFilePath, (path) => { image.FilePath = path; }));
                }
            }

            // 收集封面图片文件
            if (this.CoverSettings != null && !string.IsNullOrEmpty(this.CoverSettings.ImagePath) &&
                File.Exists(this.CoverSettings.ImagePath))
            {
                string fileName = Path.GetFileName(this.CoverSettings.ImagePath);
                string destFilePath = Path.Combine(sourcesDir, fileName);

                // 添加到复制列表，并创建路径更新委托
                filesToCopy.Add((this.CoverSettings.ImagePath, destFilePath, (path) => { this.CoverSettings.ImagePath = path; }));
            }

            // 收集SRT文件
            foreach (var srtPair in SrtFilePathMap)
            {
                string srtPath = srtPair.Value;

                if (File.Exists(srtPath))
                {
                    string fileName = Path.GetFileName(srtPath);
                    string destFilePath = Path.Combine(sourcesDir, fileName);

                    // 添加到复制列表，SRT文件在保存到Sources目录后不直接修改SrtFilePathMap
                    // 而是通过FilePathMap来映射
                    filesToCopy.Add((srtPath, destFilePath, null));
                }
            }

            // 逐个复制文件并更新路径
            Dictionary<string, string> newFilePathMap = new Dictionary<string, string>();
            // Records which source owns each destination. Keys compare case-insensitively, so
            // names that differ only in case count as one target.
            Dictionary<string, string> sourceByDest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // With four jobs the reports run 0 then 25 for the first file, 25 then 50 for the
            // second, and so on up to 100 after the last.
            for (int i = 0; i < filesToCopy.Count; i++)
            {
                var (sourcePath, destPath, updatePath) = filesToCopy[i];
                // If another source already claimed this destination, names built from the
                // source's own name are tried as name_1, name_2 and so on. The search stops at a
                // free slot or one held by the same source. For example, a/clip.mp4 then
                // b/clip.mp4 give Sources/clip.mp4 and Sources/clip_1.mp4. The same video listed
                // twice reuses its first destination.
                for (int n = 1; sourceByDest.TryGetValue(destPath, out string? owner) && owner != sourcePath; n++)
                    destPath = Path.Combine(sourcesDir, $"{Path.GetFileNameWithoutExtension(sourcePath)}_{n}{Path.GetExtension(sourcePath)}");
                sourceByDest[destPath] = sourcePath;

                // 获取文件名用于进度报告
                string fileName = Path.GetFileName(sourcePath);

                // 报告进度：开始复制文件
                progress?.Report(new CopyProgressReport
                {
                    Progress = (int)((i * 100.0) / filesToCopy.Count),
                    FileName = fileName
                });

                // 如果目标文件不存在，复制文件
                if (File.Exists(sourcePath) && !File.Exists(destPath))
                {
                    // An existing file at the destination is kept and not overwritten, so a
                    // repeated save reuses copies already in Sources. File.Copy itself runs on a
                    // thread-pool thread through Task.Run.
                    await Task.Run(() => File.Copy(sourcePath, destPath, false));
                }

                // 计算相对于项目文件的路径
                string relativePath = PathHelper.MakeRelativePath(projectDir, destPath);
                // Keyed by the original source path, so the new FilePathMap maps each copied
                // source, subtitles included, to its relative place in Sources. A source listed
                // twice keeps one entry.
                newFilePathMap[sourcePath] = relativePath;

                // 更新实际的文件路径
                updatePath?.Invoke(relativePath);

                // 报告进度：文件复制完成
                progress?.Report(new CopyProgressReport
                {
                    Progress = (int)(((i + 1) * 100.0) / filesToCopy.Count),
                    FileName = fileName
                });
            }

            // 更新FilePathMap
            this.FilePathMap = newFilePathMap;
        }

        /// <summary>
        /// Resolves relative paths against the folder of projectFilePath. A relative video, image
        /// or cover path is replaced only when the combined file exists; otherwise it stays
        /// relative. Rooted paths are left unchanged.
        /// </summary>
        private void RestoreFilePaths(string projectFilePath)
        {
            string projectDir = Path.GetDirectoryName(projectFilePath) ?? string.Empty;

            // 恢复视频文件路径：基于工程路径解析相对路径
            foreach (var video in VideoList)
            {
                if (!string.IsNullOrEmpty(video.FilePath) && !Path.IsPathRooted(video.FilePath))
                {
                    // 这可能是相对路径，尝试解析
                    string resolvedPath = Path.Combine(projectDir, video.FilePath);
                    if (File.Exists(resolvedPath))
                    {
                        video.FilePath = resolvedPath;
                    }
                }
            }

            // 恢复图片文件路径
            foreach (var image in Images)
            {
                if (!string.IsNullOrEmpty(image.FilePath) && !Path.IsPathRooted(image.FilePath))
                {
                    // 这可能是相对路径，尝试解析
                    string resolvedPath = Path.Combine(projectDir, image.FilePath);
                    if (File.Exists(resolvedPath))
                    {
                        image.FilePath = resolvedPath;
                    }
                }
            }

            // 恢复封面图片文件路径
            if (this.CoverSettings != null && !string.IsNullOrEmpty(this.CoverSettings.ImagePath) &&
                !Path.IsPathRooted(this.CoverSettings.ImagePath))
            {
                // 这可能是相对路径，尝试解析
                string resolvedPath = Path.Combine(projectDir, this.CoverSettings.ImagePath);
                if (File.Exists(resolvedPath))
                {
                    this.CoverSettings.ImagePath = resolvedPath;
                }
            }

            // 恢复SRT文件路径
            if (SrtFilePathMap != null && SrtFilePathMap.Count > 0)
            {
                // Keys are carried over unchanged and only values are resolved; the finished map
                // replaces SrtFilePathMap.
                Dictionary<string, string> resolvedSrtFilePathMap = new Dictionary<string, string>();
                foreach (var kvp in SrtFilePathMap)
                {
                    string originalKey = kvp.Key;
                    string srtPath = kvp.Value;

                    // 检查路径是相对路径还是绝对路径
                    if (!Path.IsPathRooted(srtPath))
                    {
                        // 这可能是相对路径，尝试解析
                        string resolvedPath = Path.Combine(projectDir, srtPath);
                        if (File.Exists(resolvedPath))
                        {
                            resolvedSrtFilePathMap[originalKey] = resolvedPath;
                        }
                        else
                        {
                            // 如果直接解析不成功，尝试在Sources目录下查找
                            string sourcesDir = Path.Combine(projectDir, "Sources");
                            // A stored bare name such as clip.srt resolves here to
                            // Sources/clip.srt.
                            string sourcePath = Path.Combine(sourcesDir, srtPath);
                            if (File.Exists(sourcePath))
                            {
                                resolvedSrtFilePathMap[originalKey] = sourcePath;
                            }
                            else
                            {
                                // 如果Sources目录中也没有，保留原始相对路径
                                resolvedSrtFilePathMap[originalKey] = srtPath;
                            }
                        }
                    }
                    else
                    {
                        // 绝对路径直接保留
                        resolvedSrtFilePathMap[originalKey] = srtPath;
                    }
                }
                SrtFilePathMap = resolvedSrtFilePathMap;
            }
        }
    }
}
