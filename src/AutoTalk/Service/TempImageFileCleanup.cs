/*
 * Deletes files from a caller-supplied list, but only those that resolve inside the user's temp
 * directory, have a name starting with "autotalk_" and carry an image extension; anything else is
 * silently skipped. Each path is handled on its own, so one failure is logged and the rest still
 * get processed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AutoTalk.Service
{
    /// <summary>
    /// 이미지 임시파일(다운로드/결과) 삭제 유틸.
    /// 임시 폴더 안의 autotalk_ 이미지 파일만 삭제하는 경로 안전장치를 유지한다.
    /// </summary>
    public static class TempImageFileCleanup
    {
        public static void Delete(IEnumerable<string> paths)
        {
            if (paths == null)
                return;

            foreach (var path in paths)
            {
                try
                {
                    if (!IsAutoTalkTempImage(path))
                        continue;
                    if (!File.Exists(path))
                        continue;

                    File.Delete(path);
                    Console.WriteLine($"[TempImage] 임시파일 삭제: {path}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[TempImage] 임시파일 삭제 실패: {ex.Message}");
                }
            }
        }

        private static bool IsAutoTalkTempImage(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return false;

                var fullPath = Path.GetFullPath(path);
                // The trailing separator stops a sibling folder such as "Temp2" from matching the
                // prefix "Temp". GetFullPath has already resolved "..", so a path escaping the
                // temp folder is rejected, while subfolders of temp are allowed.
                var tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
                    return false;

                var name = Path.GetFileName(fullPath);
                if (!name.StartsWith("autotalk_", StringComparison.OrdinalIgnoreCase))
                    return false;

                var extension = Path.GetExtension(fullPath).ToLowerInvariant();
                // Lowercasing lets ".PNG" or ".JPG" match as well.
                return extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".gif" || extension == ".webp";
            }
            catch
            {
                // Paths that make GetFullPath throw, such as those with invalid characters, are
                // treated as not deletable.
                return false;
            }
        }
    }
}
