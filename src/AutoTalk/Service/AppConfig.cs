/*
 * Holds the process-wide connection settings: the web origin, the main API origin, the server URL
 * in use, and the token, device id and session secret. LoadDomainSettingsFromRemote tries several
 * domain.settings.json URLs in turn. The first that downloads and parses sets both origins and
 * rebuilds the legacy and web origin sets, and if none works both origins return to the built-in
 * defaults. Either way, MainServerUrl is then run through NormalizeServerUrl, which redirects an
 * empty, legacy or web-origin address to the current main API origin. All origins are compared in
 * NormalizeOrigin's form: scheme plus authority, lowercased, with no trailing slash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace AutoTalk.Service
{
    /// <summary>
    /// AutoTalk가 사용하는 도메인/API 기본값을 중앙 관리합니다.
    /// - Web origin: UI 호스트
    /// - API origin: API(서버)
    /// 구버전 저장값은 자동으로 마이그레이션합니다.
    /// </summary>
    public static class AppConfig
    {
        // 원격 설정 파일이 없으면 기본값으로 사용되는 상수
        public const string DefaultWebOrigin = "https://sender.example";
        public const string DefaultApiOrigin = "https://api.sender.example";
        /// <summary>
        /// Settings URL tried first: the default web origin plus "/domain.settings.json".
        /// </summary>
        public const string DefaultDomainSettingsUrl = DefaultWebOrigin + "/domain.settings.json";

        // 호환용 기존 코드에서 사용하던 이름
        public static string DefaultServerUrl => MainApiOrigin;

        /// <summary>
        /// 사이트(web root) + 도메인 설정 파일에서 API/WEB origin을 읽어
        /// 런타임 값을 갱신합니다. 실패해도 앱은 동작해야 하므로 예외를 삼킵니다.
        /// </summary>
        public static void LoadDomainSettingsFromRemote(string serverUrlHint = null)
        {
            try
            {
                var urls = BuildDomainSettingsUrls(serverUrlHint);
                foreach (var url in urls)
                {
                    try
                    {
                        var remote = DownloadDomainSettings(url);
                        // A body that deserializes to null, such as "null" or an empty response,
                        // counts as no settings and moves on to the next URL.
                        if (remote == null)
                            continue;

                        var web = NormalizeOrigin(remote.WebOrigin);
                        var api = NormalizeOrigin(remote.ApiOrigin);

                        // Each field falls back on its own, so a file with only api_origin still
                        // keeps the default web origin.
                        if (string.IsNullOrWhiteSpace(web))
                            web = NormalizeOrigin(DefaultWebOrigin);
                        if (string.IsNullOrWhiteSpace(api))
                            api = NormalizeOrigin(DefaultApiOrigin);

                        WebOrigin = web;
                        MainApiOrigin = api;

                        // Both sets are rebuilt from the built-in entries plus the file's lists,
                        // so entries from an earlier load don't pile up.
                        _legacyApiOrigins = BuildLegacyApiOrigins(remote.LegacyApiOrigins);
                        _webOrigins = BuildWebOrigins(remote.AllowedWebOrigins, WebOrigin);

                        // 현재 연결값이 레거시/WEB이면 MAIN API로 보정
                        MainServerUrl = NormalizeServerUrl(MainServerUrl);

                        Console.WriteLine($"[AppConfig] 원격 도메인 설정 로드 성공: {url}");
                        // The first successful URL ends the method; later URLs and the default
                        // fallback below are skipped.
                        return;
                    }
                    catch (Exception ex)
                    {
                        (ex as WebException)?.Response?.Dispose();
                        Console.WriteLine($"[AppConfig] 원격 도메인 설정 로드 실패({url}): {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AppConfig] 원격 도메인 설정 처리 실패: {ex.Message}");
            }

            // 로컬 폴백(파일/도메인 설정 실패)
            MainApiOrigin = NormalizeOrigin(DefaultApiOrigin);
            // Reached only when no URL produced settings. The origins are reset to the defaults
            // even if an earlier call had loaded remote values, while the two origin sets keep
            // their last contents.
            WebOrigin = NormalizeOrigin(DefaultWebOrigin);

            MainServerUrl = NormalizeServerUrl(MainServerUrl);
        }

        /// <summary>
        /// Starting set of legacy API origins, used until a remote file is loaded. It includes the
        /// default API origin itself, so a stored default is moved to a remotely changed
        /// MainApiOrigin.
        /// </summary>
        private static HashSet<string> _legacyApiOrigins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            NormalizeOrigin(DefaultApiOrigin),
            NormalizeOrigin("https://legacy-gateway.example"),
        };

        /// <summary>
        /// Web-facing origins that, if stored as the server URL, are redirected to the API origin.
        /// </summary>
        private static HashSet<string> _webOrigins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            NormalizeOrigin(DefaultWebOrigin),
            NormalizeOrigin("https://www.sender.example"),
        };

        // 실제로 데몬/앱이 사용하는 UI URL
        public static string WebOrigin { get; private set; } = NormalizeOrigin(DefaultWebOrigin);

        // 실제 API 호출 origin
        public static string MainApiOrigin { get; private set; } = NormalizeOrigin(DefaultApiOrigin);

        // 최종 연결되는 API 주소 (설정 화면에서 변경)
        public static string MainServerUrl { get; set; } = NormalizeOrigin(DefaultApiOrigin);

        /// <summary>
        /// 입력 주소를 현재 MAIN_API_ORIGIN 기반으로 정규화.
        /// - 비워지거나 레거시 게이트웨이/프론트 주소면 현재 MAIN_API_ORIGIN 으로 변환
        /// - 유효한 주소는 뒤에 붙은 슬래시를 제거해 반환
        /// </summary>
        public static string NormalizeServerUrl(string rawUrl)
        {
            var mainApiOrigin = NormalizeOrigin(MainApiOrigin);
            var normalized = NormalizeOrigin(rawUrl);

            if (string.IsNullOrWhiteSpace(normalized))
                return mainApiOrigin;

            // 레거시(구버전 API 도메인) 주소라면 현재 MAIN_API_ORIGIN 으로 강제 마이그레이션
            if (_legacyApiOrigins.Contains(normalized))
                return mainApiOrigin;

            // 프론트 도메인/관리 도메인(역사적으로 web origin)으로 잘못 저장된 값이면 API로 보정
            if (_webOrigins.Contains(normalized))
                return mainApiOrigin;

            return normalized;
        }

        // 인증 토큰 (비회원이면 빈 값)
        public static string AuthToken { get; set; } = "";

        // 이 PC의 고유 식별자 — 요청 헤더와 Secret 발급에서 사용.
        public static string DeviceId { get; set; } = "";

        // Daemon 보안용 1회 세션 Secret (메모리에만 보관).
        public static string DaemonSecret { get; set; } = "";

        // 버전 및 딜레이
        public static string Version { get; set; } = "1.0.0";
        public static int DelayMs { get; set; } = 600;

        /// <summary>
        /// JSON shape of domain.settings.json; absent fields deserialize as null and are replaced
        /// by defaults or skipped.
        /// </summary>
        private sealed class DomainSettingsFile
        {
            [JsonProperty("web_origin")]
            public string WebOrigin { get; set; }

            [JsonProperty("api_origin")]
            public string ApiOrigin { get; set; }

            [JsonProperty("allowed_web_origins")]
            public string[] AllowedWebOrigins { get; set; }

            [JsonProperty("legacy_api_origins")]
            public string[] LegacyApiOrigins { get; set; }
        }

        /// <summary>
        /// Always contains the two built-in legacy origins. Blank entries are skipped, and entries
        /// differing only in case or trailing slash collapse into one.
        /// </summary>
        private static HashSet<string> BuildLegacyApiOrigins(IEnumerable<string> extra)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                NormalizeOrigin(DefaultApiOrigin),
                NormalizeOrigin("https://legacy-gateway.example"),
            };

            if (extra == null)
            {
                return set;
            }

            foreach (var item in extra)
            {
                var normalized = NormalizeOrigin(item);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }
                set.Add(normalized);
            }

            return set;
        }

        private static HashSet<string> BuildWebOrigins(IEnumerable<string> extra, string mainWebOrigin)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                NormalizeOrigin(DefaultWebOrigin),
                NormalizeOrigin("https://www.sender.example"),
                NormalizeOrigin(mainWebOrigin),
            };

            if (!string.IsNullOrWhiteSpace(mainWebOrigin))
            {
                if (Uri.TryCreate(mainWebOrigin, UriKind.Absolute, out var u))
                {
                    // Uri.Host excludes the port, and the counterpart is always built with https,
                    // so a non-default port or http scheme is not carried over.
                    var host = u.Host;
                    if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                    {
                        set.Add(NormalizeOrigin("https://" + host.Substring(4)));
                    }
                    else
                    {
                        set.Add(NormalizeOrigin("https://www." + host));
                    }
                }
            }

            if (extra == null)
            {
                return set;
            }

            foreach (var item in extra)
            {
                var normalized = NormalizeOrigin(item);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    set.Add(normalized);
                }
            }

            return set;
        }

        private static string NormalizeOrigin(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var source = value.Trim().TrimEnd('/');
            if (!source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                source = "https://" + source;
            }

            if (Uri.TryCreate(source, UriKind.Absolute, out var uri))
            {
                return (uri.Scheme + "://" + uri.Authority).TrimEnd('/').ToLowerInvariant();
            }

            return source.ToLowerInvariant();
        }

        /// <summary>
        /// The HashSet drops any hint-derived URL equal to the default one. Empty results are
        /// filtered out before yielding.
        /// </summary>
        private static IEnumerable<string> BuildDomainSettingsUrls(string serverUrlHint)
        {
            var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                NormalizeSettingsUrl(DefaultDomainSettingsUrl),
            };

            var hint = NormalizeOrigin(serverUrlHint);
            if (!string.IsNullOrWhiteSpace(hint) && Uri.TryCreate(hint, UriKind.Absolute, out var uri))
            {
                var host = uri.Host;
                if (host.StartsWith("api.", StringComparison.OrdinalIgnoreCase))
                {
                    var rootHost = host.Substring(4);
                    if (!string.IsNullOrWhiteSpace(rootHost))
                    {
                        urls.Add(NormalizeSettingsUrl("https://" + rootHost + "/domain.settings.json"));
                        urls.Add(NormalizeSettingsUrl("https://www." + rootHost + "/domain.settings.json"));
                    }
                }
            }

            foreach (var url in urls)
            {
                if (!string.IsNullOrWhiteSpace(url))
                {
                    yield return url;
                }
            }
        }

        private static string NormalizeSettingsUrl(string value)
        {
            var trimmed = NormalizeOrigin(value);
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return string.Empty;
            }

            if (trimmed.EndsWith("/domain.settings.json", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }

            return trimmed.TrimEnd('/') + "/domain.settings.json";
        }

        /// <summary>
        /// Uses 5-second connect and read timeouts. Error statuses and network failures throw here
        /// and are caught by the per-URL handler, which moves on to the next candidate.
        /// </summary>
        private static DomainSettingsFile DownloadDomainSettings(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 5000;
            req.ReadWriteTimeout = 5000;
            req.UserAgent = "AutoTalkDaemon/1.0";

            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var body = reader.ReadToEnd();
                return JsonConvert.DeserializeObject<DomainSettingsFile>(body);
            }
        }
    }
}
