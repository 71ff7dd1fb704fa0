/*
 * The sender as it runs on a machine without KakaoTalk, and its temp-file savers: data URLs,
 * inline image payloads and attached files downloaded from a loopback server.
 */
using System;
using System.IO;
using AutoTalk.Models;
using Xunit;

namespace AutoTalk.Tests
{
    public class KakaoMessageSenderTests
    {
        private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };

        [Fact]
        public void SendWithoutKakaoTalkEndsInTheKakaoTalkException()
        {
            Assert.False(KakaoLauncher.IsRunning());
            var ex = Assert.Throws<InvalidOperationException>(() => new KakaoMessageSender().SendMessage("홍길동", "hi", null, false, true));
            Assert.Contains("카카오톡", ex.Message);
        }

        [Fact]
        public void DataUrlsAndInlinePayloadsAreSavedAsAutoTalkTempImages()
        {
            var png = KakaoMessageSender.SaveDataUrlToTemp("data:image/png;base64," + Convert.ToBase64String(Png));
            var unknown = KakaoMessageSender.SaveDataUrlToTemp("data:image/bmp;base64," + Convert.ToBase64String(Png));
            var inline = KakaoMessageSender.SaveDataUrlToTemp("{\"mime\":\"image/gif\",\"data\":\"" + Convert.ToBase64String(Png) + "\"}");
            try
            {
                Assert.Equal(Path.GetFullPath(Path.GetTempPath()), Path.GetFullPath(Path.GetDirectoryName(png) + Path.DirectorySeparatorChar));
                Assert.Matches("^autotalk_[0-9a-f]{32}\\.png$", Path.GetFileName(png));
                Assert.Equal(Png, File.ReadAllBytes(png));
                Assert.EndsWith(".jpg", unknown);
                Assert.EndsWith(".gif", inline);
                Assert.Equal(Png, File.ReadAllBytes(inline));
            }
            finally
            {
                foreach (var p in new[] { png, unknown, inline })
                    if (p != null) File.Delete(p);
            }

            Assert.Null(KakaoMessageSender.SaveDataUrlToTemp("just some text"));
            Assert.Null(KakaoMessageSender.SaveDataUrlToTemp("text, with a comma"));
        }

        [Fact]
        public void AttachedFileIsDownloadedUnderItsSanitizedName()
        {
            using (var http = new LocalHttp(_ => (200, "file body")))
            {
                var path = KakaoMessageSender.SaveAttachedFileToTemp(new AttachedFile { Url = http.Url + "/f", FileName = "dir/보고서.txt" });
                try
                {
                    Assert.Matches("^dir_보고서_[0-9a-f]{32}\\.txt$", Path.GetFileName(path));
                    Assert.Equal("file body", File.ReadAllText(path));
                }
                finally
                {
                    if (path != null) File.Delete(path);
                }

                Assert.Null(KakaoMessageSender.SaveAttachedFileToTemp(new AttachedFile { FileName = "no-url.txt" }));
            }
        }
    }
}
