using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Automation;
using AutoTalk.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AutoTalk
{
    /// CDP 없이 카카오톡 PC 클라이언트에 메시지를 전송하는 핵심 클래스.
    /// Ctrl+N → 이름 입력 → RICHEDIT 클립보드 전송 순서로 동작합니다.
    public class KakaoMessageSender
    {
        private IntPtr _mainHwnd;
        private IntPtr _contactListHwnd = IntPtr.Zero;
        private volatile bool _stopRequested = false;
        private bool _targetMismatchDetected = false;

        // 카카오톡 PC 클라이언트 UI 클래스명
        private const string CLASS_FILE_DIALOG = "#32770";   // 크로스 프로세스 파일 다이얼로그
        private const string CLASS_SEARCH_EDIT = "Edit";     // 카카오톡 검색창 (Ctrl+N 직후 포커스 대상)
        private const string CLASS_FRIEND_LIST = "EVA_VH_ListControl_Dblclk";
        private const string CLASS_CONFIRM_BTN = "EVA_Window_Dblclk";
        private const string CLASS_MSG_INPUT   = "RICHEDIT50W";
        private const int ChatCloseEscMaxAttempts = 30;
        private const int ChatCloseEscIntervalMs = 1000;
        private const int StopCheckIntervalMs = 30;   // 중단 요청을 확인하는 대기 단위

        // Win32 가상 키 코드 / ShowWindow 명령
        private const int VK_V = 0x56;
        private const int VK_A = 0x41;
        private const int VK_DELETE = 0x2E;
        private const int SW_RESTORE = 9;

        public event Action<string> OnLog;              // 진행 로그
        public event Action<string, bool> OnResult;     // (friendName, success)
        public event Action<string> OnError;           // 오류 메시지
        public string LastFailureReason { get; private set; }

        /// 키 입력 타겟: 친구목록 HWND 우선, 없으면 메인창
        private IntPtr KeyTarget => _contactListHwnd != IntPtr.Zero ? _contactListHwnd : _mainHwnd;
        /// 카카오톡이 백그라운드에 있어도 Win32 키 메시지를 보낼 대상.
        /// 메인창에서 포커스된 자식 HWND 우선, 없으면 메인창.
        private IntPtr BackgroundKeyTarget
        {
            get
            {
                var focusedChild = Win32Api.GetFocusedHwndOf(_mainHwnd);
                return focusedChild != IntPtr.Zero ? focusedChild : _mainHwnd;
            }
        }

        // DPI 스케일링된 대기 시간
        private static int Scaled(int baseMs) => Win32Api.Scale(baseMs);

        /// 외부(스레드 중단)에서 호출
        public void RequestStop() => _stopRequested = true;

        /// 배치 종료 시 호출. 카카오톡이 실행 중이면 메인창을 다시 잡고, 검색창 초기화는 생략한다.
        public void FinalizeSendBatch()
        {
            try
            {
                if (!KakaoLauncher.IsRunning()) return;
                _mainHwnd = FindKakaoMainHwnd();
                if (_mainHwnd == IntPtr.Zero) return;

                Log("[Sender] 검색창 초기화 생략 (Ctrl+N 흐름)");
            }
            catch (Exception ex) { Log("[Sender] 검색창 초기화 오류: " + ex.Message); }
        }

        /// <summary>나에게 보내기 (본인 채팅방, 단일 이미지) — CI 하위 호환</summary>
        public bool SendSelf(string message, string imagePath = null, bool imageFirst = false)
            => SendSelf(message, string.IsNullOrEmpty(imagePath) ? null : new List<string> { imagePath }, imageFirst, bundle: true);

        /// <summary>나에게 보내기 (본인 채팅방, 멀티 이미지 지원)</summary>
        public bool SendSelf(string message, List<string> imagePaths, bool imageFirst, bool bundle)
        {
            try
            {
                _stopRequested = false;
                LastFailureReason = null;
                _targetMismatchDetected = false;
                _mainHwnd = FindKakaoMainHwnd();
                _contactListHwnd = IntPtr.Zero;
                WaitForKakaoResponse();
                ThrowIfStopRequested();

                // 포커스 & 친구탭 진입
                Log("[Sender] 포커스 잡는 중...");
                FocusWindow(_mainHwnd);
                DelayWithStop(500);

                Log("[Sender] 친구탭 클릭...");
                ClickFriendTab();
                DelayWithStop(800);

                // 친구탭 클릭 후 컨트롤 상태가 바뀔 수 있으므로 친구 목록 HWND 다시 해석
                ResolveContactListTarget();
                FocusWindow(_mainHwnd);
                DelayWithStop(250);
                ThrowIfStopRequested();

                // 첫 번째 항목(나) 선택: Home 키
                // 2회 전송하여 포커스 상태와 관계없이 확실하게 첫 항목 선택
                Log("[Sender] Home 키 전송 (나)...");
                for (int hi = 0; hi < 2; hi++)
                {
                    Win32Api.PostKeyTo(KeyTarget, Win32Api.VK_HOME);
                    DelayWithStop(300);
                    ThrowIfStopRequested();
                }
                DelayWithStop(450);

                // Enter → 채팅창 열기
                Log("[Sender] Enter 키 전송 (대화창 열기)...");
                var beforeWindows = GetKakaoWindows();
                IntPtr chatHwnd = IntPtr.Zero;

                // 대화창이 감지되지 않으면 Enter를 최대 3회까지 다시 보냄
                for (int retry = 0; retry < 3 && chatHwnd == IntPtr.Zero && !_stopRequested; retry++)
                {
                    if (retry > 0)
                        Log($"[안전] 대화창 미감지, {retry}회 재시도...");
                    FocusWindow(_mainHwnd);
                    Win32Api.PostKeyTo(KeyTarget, Win32Api.VK_RETURN);
                    chatHwnd = WaitForNewChatWindow(beforeWindows, Scaled(3000), pollMs: 200);
                }
                ThrowIfStopRequested();

                if (chatHwnd == IntPtr.Zero)
                {
                    Log("[Sender] 나에게 보내기: 채팅창을 찾을 수 없음");
                    OnResult?.Invoke("나", false);
                    return false;
                }

                int imgCount = imagePaths?.Count ?? 0;
                Log($"[Sender] 메시지 입력... (len={(message ?? string.Empty).Length}, images={imgCount}, bundle={bundle})");
                FocusWindow(chatHwnd);
                DelayWithStop(180);
                SendContentForeground(chatHwnd, message, imagePaths, imageFirst, bundle);

                ThrowIfStopRequested();
                Log("[Sender] 나에게 보내기 완료");
                OnResult?.Invoke("나", true);
                return true;
            }
            catch (InvalidOperationException exKakao) when (exKakao.Message.Contains("카카오톡"))
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                Log("[Sender] 나에게 보내기 중단");
                return false;
            }
            catch (Exception ex)
            {
                Log("[Sender] 나에게 보내기 오류: " + ex.Message);
                OnError?.Invoke(ex.Message);
                OnResult?.Invoke("나", false);
                return false;
            }
        }

        // ─── 메인 플로우 ──────────────────────────────────────────

        /// <summary>단일 이미지 전송 (CI 하위 호환)</summary>
        public bool SendMessage(string friendName, string message, string imagePath = null, bool imageFirst = false)
            => SendMessage(friendName, message, string.IsNullOrEmpty(imagePath) ? null : new List<string> { imagePath }, imageFirst, bundle: true);

        /// <summary>멀티 이미지 전송 (bundle=true: 한 번에, false: 한 장씩 개별 메시지)</summary>
        public bool SendMessage(string friendName, string message, List<string> imagePaths, bool imageFirst, bool bundle)
        {
            try
            {
                _stopRequested = false;
                LastFailureReason = null;
                _targetMismatchDetected = false;
                _mainHwnd = FindKakaoMainHwnd();
                WaitForKakaoResponse();

                ThrowIfStopRequested();
                if (!EnsureMainForeground(1200))
                {
                    Log("[Sender] 카카오톡 포커스 확보 실패");
                    OnResult?.Invoke(friendName, false);
                    return false;
                }

                Log($"[Sender] 현재 메인 뷰: {KakaoViewDetect.Detect(_mainHwnd)}");

                bool hasBoth = imagePaths != null && imagePaths.Count > 0 && !string.IsNullOrEmpty(message);
                bool ok;
                if (hasBoth)
                {
                    if (imageFirst)
                    {
                        // 이미지와 텍스트를 각각 별도 Ctrl+N 흐름으로 전송.
                        // 첫 번째 전송 후 _targetMismatchDetected를 초기화하고 두 번째 전송 진행.
                        ok = SendMessageViaChatTab(friendName, null, imagePaths, imageFirst: true, bundle: bundle);
                        if (ok)
                        {
                            _targetMismatchDetected = false;
                            ok = SendMessageViaChatTab(friendName, message, null, imageFirst: false, bundle: bundle);
                        }
                    }
                    else
                    {
                        ok = SendMessageViaChatTab(friendName, message, null, imageFirst: false, bundle: bundle);
                        if (ok)
                        {
                            _targetMismatchDetected = false;
                            ok = SendMessageViaChatTab(friendName, null, imagePaths, imageFirst: true, bundle: bundle);
                        }
                    }
                }
                else
                {
                    ok = SendMessageViaChatTab(friendName, message, imagePaths, imageFirst, bundle);
                }

                Log("[Sender] 전송 (" + (ok ? "완료" : "실패") + ", Ctrl+N): " + friendName);
                OnResult?.Invoke(friendName, ok);
                return ok;
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("카카오톡"))
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                Log("[Sender] 중단: " + friendName);
                throw;
            }
            catch (Exception ex)
            {
                Log("[Sender] 오류 (" + friendName + "): " + ex.Message);
                OnError?.Invoke(ex.Message);
                OnResult?.Invoke(friendName, false);
                return false;
            }
        }

        // ─── 메시지 입력 ──────────────────────────────────────────

        /// 포그라운드 기반 텍스트/이미지 전송.
        /// 텍스트는 클립보드 + Ctrl+V 후 Enter, 이미지는 파일 다이얼로그로 첨부.
        /// imageFirst: 이미지 먼저 전송 / bundle: 이미지를 한 번에 첨부할지 여부
        /// 반환: 전송 대상이 된 유효 이미지 수
        private int SendContentForeground(IntPtr chatHwnd, string message, List<string> imagePaths, bool imageFirst, bool bundle)
        {
            DelayWithStop(150);
            ThrowIfStopRequested();

            var validImages = (imagePaths ?? new List<string>())
                .Where(p => !string.IsNullOrEmpty(p) && File.Exists(p))
                .ToList();
            bool hasImage = validImages.Count > 0;

            void SendImages()
            {
                if (!hasImage) return;
                if (bundle)
                {
                    if (!AttachImagesViaFileDialog(chatHwnd, validImages, bundle: true))
                        throw new InvalidOperationException("이미지 첨부 검증 실패 (묶음)");
                }
                else
                {
                    foreach (var path in validImages)
                    {
                        if (!AttachImagesViaFileDialog(chatHwnd, new List<string> { path }, bundle: false))
                            throw new InvalidOperationException("이미지 첨부 검증 실패: " + path);
                        ThrowIfStopRequested();
                    }
                }
            }

            bool hasText = !string.IsNullOrEmpty(message);
            if (imageFirst)
            {
                SendImages();
                if (hasText && !SendTextLine(chatHwnd, message))
                    throw new InvalidOperationException("텍스트 전송 검증 실패");
            }
            else
            {
                if (hasText && !SendTextLine(chatHwnd, message))
                    throw new InvalidOperationException("텍스트 전송 검증 실패");
                SendImages();
            }
            return validImages.Count;
        }

        /// 입력창이 보이고 활성화된 상태가 4회 연속 확인될 때까지 대기
        private bool WaitForChatInputReady(IntPtr msgInput, int timeoutMs)
        {
            int stableCount = 0;
            for (int elapsed = 0; elapsed < timeoutMs; elapsed += 120)
            {
                ThrowIfStopRequested();
                if (Win32Api.IsWindow(msgInput) && Win32Api.IsWindowVisible(msgInput) &&
                    Win32Api.IsWindowEnabled(msgInput) && Win32Api.GetEditTextLength(msgInput) >= 0)
                {
                    stableCount++;
                    if (stableCount >= 4) return true;
                }
                else
                {
                    stableCount = 0;
                }
                DelayWithStop(120, useScale: false);
            }
            return false;
        }

        /// 클립보드 + Ctrl+V로 한 줄 입력 후 Enter. 붙여넣기 누락/전송 실패 시 입력란을 비우고 1회 재시도.
        private bool SendTextLine(IntPtr chatHwnd, string message)
        {
            if (string.IsNullOrEmpty(message)) return true;
            if (!WaitForChatInputReady(chatHwnd, Scaled(8000)))
            {
                Log("[Send] 입력창 안정화 실패 — 채팅창이 아직 로딩 중일 수 있음");
                return false;
            }

            int baselineLen = Math.Max(0, Win32Api.GetEditTextLength(chatHwnd));
            string baselineText = Win32Api.GetEditText(chatHwnd) ?? string.Empty;
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                FocusWindow(chatHwnd);
                Win32Api.SetClipboardText(message);
                DelayWithStop(attempt == 1 ? 250 : 500, useScale: false);
                Win32Api.SendKeyWithModifier(VK_V, Win32Api.VK_CONTROL);
                DelayWithStop(300, useScale: false);
                ThrowIfStopRequested();

                int afterLen = Win32Api.GetEditTextLength(chatHwnd);
                string afterText = Win32Api.GetEditText(chatHwnd) ?? string.Empty;
                bool pasted = afterLen != baselineLen
                    || !string.Equals(afterText, baselineText, StringComparison.Ordinal)
                    || afterText.Contains(message);
                if (!pasted)
                {
                    Log($"[Send] 붙여넣기 누락 감지 (본문 변화 없음, baseline={baselineLen}) — attempt {attempt}");
                    ClearChatInput(chatHwnd);
                    DelayWithStop(300, useScale: false);
                    continue;
                }

                Win32Api.SendKey(Win32Api.VK_RETURN);
                DelayWithStop(450, useScale: false);
                ThrowIfStopRequested();
                int sentLen = Win32Api.GetEditTextLength(chatHwnd);
                if (sentLen <= baselineLen) return true;

                Log($"[Send] Enter 후 입력창 비지 않음 (len={sentLen}, baseline={baselineLen}) — attempt {attempt}");
                ClearChatInput(chatHwnd);
                DelayWithStop(300, useScale: false);
            }
            return false;
        }

        /// 입력란 전체 선택 후 삭제
        private void ClearChatInput(IntPtr chatHwnd)
        {
            FocusWindow(chatHwnd);
            Win32Api.SendKeyWithModifier(VK_A, Win32Api.VK_CONTROL);
            DelayWithStop(100, useScale: false);
            Win32Api.SendKey(VK_DELETE);
            DelayWithStop(100, useScale: false);
        }

        // ════════════════════════════════════════════════════════════════
        // 사진 첨부: 파일 다이얼로그 직접 조작 (Ctrl+T → 파일명 입력 → Enter)
        // ════════════════════════════════════════════════════════════════

        /// 카카오톡 파일 다이얼로그(#32770, 같은 PID로 생성됨) 대기.
        /// 네트워크 드라이브 등에서는 열리기까지 수 초 걸릴 수 있어 최대 timeoutMs까지 폴링.
        private IntPtr WaitForFileDialog(int timeoutMs)
        {
            // 카카오톡 메인 HWND의 pid (다이얼로그 판별용)
            Win32Api.GetWindowThreadProcessId(_mainHwnd, out uint kakaoPid);

            for (int elapsed = 0; elapsed < timeoutMs; elapsed += 100)
            {
                IntPtr found = IntPtr.Zero;
                Win32Api.EnumWindows((hwnd, _) =>
                {
                    if (!Win32Api.IsWindowVisible(hwnd)) return true;
                    var cls = Win32Api.GetWindowClassName(hwnd) ?? string.Empty;
                    if (!cls.StartsWith(CLASS_FILE_DIALOG, StringComparison.Ordinal)) return true;
                    Win32Api.GetWindowThreadProcessId(hwnd, out uint pid);
                    if (pid != kakaoPid) return true;
                    found = hwnd;
                    return false;
                }, IntPtr.Zero);
                if (found != IntPtr.Zero) return found;
                Thread.Sleep(100);
            }
            return IntPtr.Zero;
        }

        /// 창이 사라질 때까지 대기 (첨부 후 채팅창 복귀 확인용)
        private bool WaitForWindowGone(IntPtr hwnd, int timeoutMs)
        {
            for (int elapsed = 0; elapsed < timeoutMs; elapsed += 100)
            {
                if (hwnd == IntPtr.Zero) return true;
                if (!Win32Api.IsWindow(hwnd) || !Win32Api.IsWindowVisible(hwnd)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// PostMessageW 방식으로 파일 다이얼로그 조작 + 다중 파일 폴더 혼재 처리.
        /// 첨부할 파일들의 부모 폴더가 서로 다르면
        /// 임시 폴더에 평탄화 복사 후 첨부 → 첨부 후 임시 폴더 정리.
        private bool AttachImagesViaFileDialog(IntPtr chatHwnd, List<string> imagePaths, bool bundle)
        {
            if (imagePaths == null || imagePaths.Count == 0) return true;

            string tempDir = null;
            List<string> toAttach = imagePaths;
            try
            {
                // 다중 파일 시: 부모 폴더 집합이 서로 다르면 평탄화 복사
                if (imagePaths.Count > 1)
                {
                    var dirs = imagePaths
                        .Select(p => Path.GetDirectoryName(p) ?? string.Empty)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    if (dirs.Count > 1)
                    {
                        tempDir = Path.Combine(Path.GetTempPath(), "autotalk_bundle_" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(tempDir);
                        var flat = new List<string>();
                        foreach (var src in imagePaths)
                        {
                            var name = Path.GetFileName(src);
                            var dst = Path.Combine(tempDir, name);
                            int n = 1;
                            while (File.Exists(dst))
                            {
                                var baseName = Path.GetFileNameWithoutExtension(name);
                                var ext = Path.GetExtension(name);
                                dst = Path.Combine(tempDir, $"{baseName}_{n}{ext}");
                                n++;
                            }
                            File.Copy(src, dst);
                            flat.Add(dst);
                        }
                        toAttach = flat;
                        Log($"[Attach] 폴더 혼재 감지 → 임시 폴더로 복사: {tempDir} ({flat.Count}개)");
                    }
                }
                return AttachImagesViaFileDialogCore(chatHwnd, toAttach, bundle);
            }
            finally
            {
                if (tempDir != null)
                {
                    try { Directory.Delete(tempDir, recursive: true); }
                    catch (Exception ex) { Log("[Attach] 임시 폴더 정리 실패: " + ex.Message); }
                }
            }
        }

        /// 파일 다이얼로그로 이미지 첨부 (단일 폴더 내 파일들)
        private bool AttachImagesViaFileDialogCore(IntPtr chatHwnd, List<string> imagePaths, bool bundle)
        {
            // 채팅창 root 기준으로 포그라운드 확보.
            // (1) GetAncestor(GA_ROOT)로 채팅창 최상위 root 추출 — 포커스가 child control에
            //     옮겨진 상태일 수 있으므로 root 기준으로 BringWindowToFront.
            // (2) ForceFocusToControl로 채팅 입력 컨트롤에 포커스.
            // (3) 포그라운드 확보 확인 — 최대 5회 재시도 (BringWindowToFront + ForceFocusToControl + 120ms 대기).
            IntPtr root = Win32Api.GetAncestor(chatHwnd, Win32Api.GA_ROOT);
            if (root == IntPtr.Zero) root = chatHwnd;     // GA_ROOT 실패 시 chatHwnd 폴백

            Win32Api.BringWindowToFront(root);
            Win32Api.ForceFocusToControl(chatHwnd);
            DelayWithStop(180);

            int focusAttempts = 0;
            while (Win32Api.GetForegroundWindow() != root && focusAttempts < 5)
            {
                Win32Api.BringWindowToFront(root);
                Win32Api.ForceFocusToControl(chatHwnd);
                DelayWithStop(120, useScale: false);
                focusAttempts++;
            }
            if (Win32Api.GetForegroundWindow() != root)
            {
                Log($"[Attach] 채팅창 포그라운드 확보 실패 (root=0x{root.ToInt64():X})");
                return false;
            }

            Win32Api.SendKeyWithModifier(Win32Api.VK_T, Win32Api.VK_CONTROL);

            IntPtr dlg = WaitForFileDialog(timeoutMs: 3000);
            if (dlg == IntPtr.Zero)
            {
                Log("[Attach] Ctrl+T 1차 실패 - 포그라운드 재확보 후 재시도");
                Win32Api.BringWindowToFront(root);
                Win32Api.ForceFocusToControl(chatHwnd);
                DelayWithStop(250, useScale: false);
                Win32Api.SendKeyWithModifier(Win32Api.VK_T, Win32Api.VK_CONTROL);
                dlg = WaitForFileDialog(timeoutMs: 3000);
            }
            if (dlg == IntPtr.Zero)
            {
                Log("[Attach] 파일 다이얼로그 열기 실패");
                return false;
            }
            ThrowIfStopRequested();

            // 다이얼로그 안의 입력 필드 찾기
            //   "Edit" 또는 "ComboBoxEx32"의 child "Edit"
            var editHwnd = FindFirstChildClass(dlg, CLASS_SEARCH_EDIT);
            var typeTarget = editHwnd != IntPtr.Zero ? editHwnd : dlg;

            if (imagePaths.Count == 1)
            {
                Win32Api.PostTextTo(typeTarget, imagePaths[0]);
                DelayWithStop(300);
            }
            else
            {
                var dir = Path.GetDirectoryName(imagePaths[0]) ?? string.Empty;
                Win32Api.PostTextTo(typeTarget, dir);
                DelayWithStop(250);
                Win32Api.PostKeyTo(dlg, Win32Api.VK_RETURN);              // 디렉토리 이동
                DelayWithStop(450);
                ThrowIfStopRequested();

                var editHwnd2 = FindFirstChildClass(dlg, CLASS_SEARCH_EDIT);
                if (editHwnd2 != IntPtr.Zero) typeTarget = editHwnd2;

                // 다중 선택: "file1.png" "file2.png"
                // 파일명에 공백/한글이 섞인 경우 대비로 인용부호 사용.
                // (Windows GetOpenFileName 표준: "a.png" "b c.png" 형식)
                var list = string.Join(" ", imagePaths.Select(p => $"\"{Path.GetFileName(p)}\""));
                Win32Api.PostTextTo(typeTarget, list);
                DelayWithStop(300);
            }
            ThrowIfStopRequested();

            // 열기
            Win32Api.PostKeyTo(dlg, Win32Api.VK_RETURN);

            // 다이얼로그가 사라지고 파일이 실제로 첨부되길 기다린 뒤에 전송.
            // 대기 시간은 파일 개수에 비례해 늘림.
            int waitMs = 4000 + (300 * imagePaths.Count);
            if (!WaitForWindowGone(dlg, waitMs))
            {
                // 다이얼로그가 닫히지 않으면 첨부 실패로 간주.
                // 다이얼로그 닫기(ESC) 시도 후 호출부에서 채팅창 재입장 후 재시도하도록 false 반환.
                Log($"[Attach] 다이얼로그가 닫히지 않음 ({waitMs}ms 초과) — 첨부 실패로 간주");
                Win32Api.PostKeyTo(dlg, Win32Api.VK_ESCAPE);
                return false;
            }

            ThrowIfStopRequested();
            DelayWithStop(250);   // 첨부 렌더링 + 컨트롤 포커스 안정화

            // 다이얼로그 닫힘 후 채팅창에 명시적으로 재포커스.
            FocusWindow(chatHwnd);

            // 전송
            Win32Api.SendKey(Win32Api.VK_RETURN);
            // 묶음=500ms × 장수 / 개별=1초 동안 카카오톡 UI 안정 대기
            int stabilizeMs = bundle ? 500 * imagePaths.Count : 1000;
            DelayWithStop(stabilizeMs, useScale: false);
            ThrowIfStopRequested();
            return true;
        }


        // ════════════════════════════════════════════════════════════════
        // 이미지/첨부 파일 로컬 저장 헬퍼
        //   - 다운로드 URL 또는 base64 inline 이미지 → 임시 폴더 저장 → 카톡 첨부
        // ════════════════════════════════════════════════════════════════

        // AttachedFile 한 건을 로컬 임시 파일로 저장.
        // LocalPath가 있으면 그대로 반환, 없으면 Url 다운로드
        // 반환: 로컬 파일 경로 (실패 시 null)
        public static string SaveAttachedFileToTemp(AttachedFile file, Action<int> onProgress = null)
        {
            if (file == null) return null;
            if (!string.IsNullOrWhiteSpace(file.LocalPath) && File.Exists(file.LocalPath))
            {
                try { if (onProgress != null) onProgress(100); } catch { }
                return file.LocalPath;
            }
            var downloadUrl = !string.IsNullOrWhiteSpace(file.DownloadUrl) ? file.DownloadUrl : file.Url;
            if (string.IsNullOrWhiteSpace(downloadUrl)) return null;
            var safeName = !string.IsNullOrWhiteSpace(file.FileName) ? file.FileName : file.Name;
            safeName = string.IsNullOrWhiteSpace(safeName) ? "attachment" : safeName;
            var sanitizedName = SanitizeTempFileName(safeName);
            var ext = Path.GetExtension(sanitizedName);
            var baseName = Path.GetFileNameWithoutExtension(sanitizedName);
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "attachment";
            var tempName = $"{baseName}_{Guid.NewGuid():N}{ext}";
            return DownloadFromUrl(downloadUrl, tempName, onProgress);
        }

        private static string SanitizeTempFileName(string name)
        {
            var safe = string.IsNullOrWhiteSpace(name) ? "attachment" : name.Trim();
            foreach (var ch in Path.GetInvalidFileNameChars())
                safe = safe.Replace(ch, '_');

            // 120자를 넘으면 확장자는 유지하고 이름 부분만 자른다.
            if (safe.Length > 120)
            {
                var ext = Path.GetExtension(safe);
                var baseName = Path.GetFileNameWithoutExtension(safe);
                var maxBase = Math.Max(1, 120 - ext.Length);
                safe = baseName.Substring(0, Math.Min(baseName.Length, maxBase)) + ext;
            }
            return safe;
        }

        // 지정된 URL의 파일을 temp 폴더에 다운로드. 성공 시 로컬 경로 반환, 실패 시 null
        public static string DownloadFromUrl(string url, string fileName, Action<int> onProgress = null)
        {
            try
            {
                var tempPath = Path.Combine(Path.GetTempPath(), fileName);
                using (var client = new WebClient())
                {
                    if (onProgress != null)
                        client.DownloadProgressChanged += (_, e) =>
                        {
                            try { onProgress(Math.Max(0, Math.Min(100, e.ProgressPercentage))); }
                            catch { }
                        };
                    client.DownloadFile(url, tempPath);
                }
                try { onProgress?.Invoke(100); } catch { }
                return tempPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DownloadFromUrl] 실패: {ex.Message}");
                return null;
            }
        }

        // data:image/... base64 URL 또는 JSON 이미지 페이로드를 temp 파일로 저장
        public static string SaveDataUrlToTemp(string dataUrl, Action<int> onProgress = null)
        {
            if (string.IsNullOrEmpty(dataUrl)) return null;
            try
            {
                var cleaned = dataUrl.Trim();
                if (cleaned.StartsWith("{", StringComparison.Ordinal))
                {
                    var obj = JObject.Parse(cleaned);
                    return SaveInlineImageToTemp(obj.ToObject<InlineImagePayload>(), onProgress);
                }

                var comma = dataUrl.IndexOf(',');
                if (comma < 0)
                    return null;

                if (!dataUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    return null;

                var header = dataUrl.Substring(5, comma - 5);
                var headerParts = header.Split(';');
                var mime = headerParts[0].ToLowerInvariant();

                string ext;
                if (mime == "image/png")       ext = ".png";
                else if (mime == "image/gif")  ext = ".gif";
                else if (mime == "image/webp") ext = ".webp";
                else                           ext = ".jpg";

                var b64 = dataUrl.Substring(comma + 1);
                var bytes = Convert.FromBase64String(b64);

                var tempPath = Path.Combine(Path.GetTempPath(), $"autotalk_{Guid.NewGuid():N}{ext}");
                File.WriteAllBytes(tempPath, bytes);
                try { if (onProgress != null) onProgress(100); } catch { }
                return tempPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SaveDataUrlToTemp] 실패: {ex.Message}");
                return null;
            }
        }

        public static string SaveInlineImageToTemp(InlineImagePayload image, Action<int> onProgress = null)
        {
            if (image == null) return null;
            try
            {
                var mime = (image.Mime ?? "").Trim().ToLowerInvariant();
                var ext = mime == "image/png" ? ".png"
                    : mime == "image/gif" ? ".gif"
                    : mime == "image/webp" ? ".webp"
                    : ".jpg";

                var imageUrl = !string.IsNullOrWhiteSpace(image.DownloadUrl) ? image.DownloadUrl : image.Url;
                if (!string.IsNullOrWhiteSpace(imageUrl))
                {
                    var urlName = (image.Name ?? string.Empty).ToLowerInvariant();
                    if (urlName.EndsWith(".png")) ext = ".png";
                    else if (urlName.EndsWith(".gif")) ext = ".gif";
                    else if (urlName.EndsWith(".webp")) ext = ".webp";

                    var fileName = $"autotalk_{Guid.NewGuid():N}{ext}";
                    return DownloadFromUrl(imageUrl, fileName, onProgress);
                }

                if (string.IsNullOrWhiteSpace(image.Data)) return null;
                var bytes = Convert.FromBase64String(image.Data);

                var tempPath = Path.Combine(Path.GetTempPath(), $"autotalk_{Guid.NewGuid():N}{ext}");
                File.WriteAllBytes(tempPath, bytes);
                try { if (onProgress != null) onProgress(100); } catch { }
                return tempPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SaveInlineImageToTemp] 실패: {ex.Message}");
                return null;
            }
        }

        // ════════════════════════════════════════════════════════════════

        // ─── 카카오톡 창 탐색 ─────────────────────────────────────

        private IntPtr FindKakaoMainHwnd()
        {
            var hwnd = KakaoLauncher.EnsureMainWindow(Log);

            // 창이 최소화 상태면 복원 (메시지 전송에는 최소화 해제만 필요, 포그라운드는 불필요)
            if (Win32Api.IsIconic(hwnd))
            {
                Win32Api.ShowWindow(hwnd, SW_RESTORE);
                Thread.Sleep(200);
            }

            _mainHwnd = hwnd;
            Log($"[Sender] 메인 창 HWND: 0x{hwnd.ToInt64():X}, Title='{Win32Api.GetWindowTitle(hwnd)}'");
            return hwnd;
        }

        /// 친구탭 아이콘 클릭 (좌표 DPI 보정)
        private void ClickFriendTab()
        {
            int dpi = ReadKakaoPrefDpi();
            double scale = dpi / 96.0;
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0) scale = 1.0;
            int tabX = SafeRoundToInt(30 * scale, 30);
            int tabY = SafeRoundToInt(55 * scale, 55);
            Win32Api.RealClickAt(_mainHwnd, tabX, tabY);
            Log($"[FriendTab] DPI={dpi}, scale={scale:F2}, client=({tabX},{tabY})");
        }

        private string FocusedClassName()
        {
            var fc = Win32Api.GetFocusedHwndOf(_mainHwnd);
            return fc != IntPtr.Zero ? (Win32Api.GetWindowClassName(fc) ?? string.Empty) : string.Empty;
        }

        // ─── Ctrl+N 전용 백그라운드 전송 ─────────────────────────

        /// Ctrl+N 포커스 전이를 클래스명으로 주기 확인.
        /// tabBetween=true: 일치하지 않으면 Tab을 보내 다음 컨트롤로 이동.
        private bool WaitForFocusClass(string targetClass, int timeoutMs, bool tabBetween)
        {
            for (int elapsed = 0; elapsed < timeoutMs; elapsed += 120)
            {
                if (_stopRequested) return false;
                var cls = FocusedClassName();
                if (!string.IsNullOrEmpty(cls) && cls.StartsWith(targetClass, StringComparison.Ordinal))
                    return true;
                if (tabBetween)
                    Win32Api.PostKeyTo(BackgroundKeyTarget, Win32Api.VK_TAB);
                Thread.Sleep(120);
            }
            return false;
        }

        /// 채팅방 메시지 입력란(RICHEDIT50W)을 지정한 창의 자손에서 찾음.
        private IntPtr FindMessageInput(IntPtr root) => FindFirstChildClass(root, CLASS_MSG_INPUT);

        private IntPtr FindFirstChildClass(IntPtr root, string classPrefix)
        {
            IntPtr found = IntPtr.Zero;
            if (root == IntPtr.Zero || string.IsNullOrEmpty(classPrefix)) return found;
            Win32Api.EnumChildWindows(root, (hwnd, _) =>
            {
                if (!Win32Api.IsWindowVisible(hwnd)) return true;
                var cls = Win32Api.GetWindowClassName(hwnd) ?? string.Empty;
                if (cls.StartsWith(classPrefix, StringComparison.Ordinal))
                {
                    found = hwnd;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        private bool SendMessageViaChatTab(string friendName, string message, List<string> imagePaths, bool imageFirst, bool bundle)
        {
            const int maxAttempts = 3;
            for (int attempt = 1; attempt <= maxAttempts && !_stopRequested; attempt++)
            {
                if (attempt > 1)
                    Log($"[ChatTab] 채팅창 대상 재확인 실패 후 Ctrl+N 재시도 ({attempt}/{maxAttempts}): {friendName}");

                if (TrySendMessageViaChatTabOnce(friendName, message, imagePaths, imageFirst, bundle))
                    return true;

                // 대상 불일치는 열린 방이 다른 방일 가능성이 높으므로 재시도하지 않는다.
                if (_targetMismatchDetected)
                    return false;

                DelayWithStop(250);
            }

            if (string.IsNullOrWhiteSpace(LastFailureReason))
                LastFailureReason = "채팅창 대상 확인 실패";
            return false;
        }

        /// 카카오톡 전송 핵심 경로 (Ctrl+N)
        /// - 대상 이름은 PostTextTo로 검색창에 입력
        /// - 메시지 본문은 포그라운드 클립보드 붙여넣기로 입력
        private bool TrySendMessageViaChatTabOnce(string friendName, string message, List<string> imagePaths, bool imageFirst, bool bundle)
        {
            EnsureMainForeground(timeoutMs: 800);
            var beforeWindows = GetKakaoWindows();
            EnsureMainForeground(timeoutMs: 400);

            FocusWindow(_mainHwnd);
            Win32Api.SendKeyWithModifier(Win32Api.VK_N, Win32Api.VK_CONTROL);

            // Ctrl+N 후 검색 Edit에 포커스가 오지 않으면 전송 시도 중단.
            if (!WaitForFocusClass(CLASS_SEARCH_EDIT, timeoutMs: 2500, tabBetween: false))
            {
                Log("[ChatTab] Edit 검색창 포커스 감지 실패");
                // 검색창이 없으니 ESC 불필요.
                return false;
            }
            ThrowIfStopRequested();

            // 검색창에 이전 단계의 잔여 텍스트가 남아 있으면 ESC → Ctrl+N으로 검색창을 다시 연다.
            // 다음 채팅방으로 잔여 검색어가 전파되는 것을 방지함.
            var preEditCheck = Win32Api.GetFocusedHwndOf(_mainHwnd);
            if (preEditCheck != IntPtr.Zero)
            {
                var existing = Win32Api.GetEditText(preEditCheck);
                if (!string.IsNullOrEmpty(existing))
                {
                    Log("[ChatTab] 검색창에 잔여 텍스트 감지 — ESC 후 Ctrl+N 재오픈");
                    Win32Api.SendKey(Win32Api.VK_ESCAPE);
                    DelayWithStop(250);
                    EnsureMainForeground(timeoutMs: 400);
                    FocusWindow(_mainHwnd);
                    Win32Api.SendKeyWithModifier(Win32Api.VK_N, Win32Api.VK_CONTROL);
                    if (!WaitForFocusClass(CLASS_SEARCH_EDIT, timeoutMs: 2500, tabBetween: false))
                    {
                        Log("[ChatTab] Edit 검색창 포커스 감지 실패 (재오픈)");
                        return false;
                    }
                    ThrowIfStopRequested();
                }
            }

            Win32Api.PostTextTo(BackgroundKeyTarget, friendName);
            DelayWithStop(600);
            ThrowIfStopRequested();

            if (!WaitForFocusClass(CLASS_FRIEND_LIST, timeoutMs: 2500, tabBetween: true))
            {
                Log("[ChatTab] 친구 리스트 컨트롤 포커스 실패");
                TryPostEscapeToFocusedChild();
                return false;
            }

            Win32Api.PostKeyTo(BackgroundKeyTarget, Win32Api.VK_DOWN);
            DelayWithStop(180);
            Win32Api.PostKeyTo(BackgroundKeyTarget, Win32Api.VK_SPACE);
            DelayWithStop(200);
            ThrowIfStopRequested();

            if (!WaitForFocusClass(CLASS_CONFIRM_BTN, timeoutMs: 2500, tabBetween: true))
            {
                Log("[ChatTab] 확인 버튼 포커스 실패");
                TryPostEscapeToFocusedChild();
                return false;
            }

            Win32Api.PostKeyTo(BackgroundKeyTarget, Win32Api.VK_RETURN);
            DelayWithStop(700);

            var chatHwnd = WaitForNewChatWindow(beforeWindows, timeoutMs: Scaled(3000), pollMs: 200);
            if (chatHwnd == IntPtr.Zero) chatHwnd = _mainHwnd;
            ThrowIfStopRequested();

            // 대화창이 나중에 생성될 수 있어 점진적 재탐색
            IntPtr msgInput = IntPtr.Zero;
            for (int attempt = 0, maxAttempts = Scaled(8000); attempt < maxAttempts && msgInput == IntPtr.Zero; attempt += 150)
            {
                if (chatHwnd == _mainHwnd)
                {
                    var lateChat = WaitForNewChatWindow(beforeWindows, timeoutMs: 250, pollMs: 50);
                    if (lateChat != IntPtr.Zero)
                    {
                        chatHwnd = lateChat;
                        Log($"[ChatTab] 지연 생성 대화창 감지: 0x{chatHwnd.ToInt64():X}");
                    }
                }

                msgInput = FindMessageInput(chatHwnd);
                if (msgInput == IntPtr.Zero && chatHwnd != _mainHwnd)
                    msgInput = FindMessageInput(_mainHwnd);
                if (msgInput != IntPtr.Zero) break;
                DelayWithStop(150, useScale: false);
            }

            if (msgInput == IntPtr.Zero)
            {
                LastFailureReason = "채팅방 입력창을 찾지 못해 전송하지 못했습니다. 카카오톡 창 상태를 확인 후 다시 시도해주세요.";
                Log("[ChatTab] RICHEDIT50W 입력란 미감지 (8000ms 초과)");
                CloseChatWindowForRetry(chatHwnd);
                return false;
            }

            // 잘못된 대화창에 텍스트가 들어가지 않도록 입력란 포커스 후 창 제목/UIA 이름으로 대상 검증.
            FocusWindow(msgInput);
            DelayWithStop(180);
            if (!IsExpectedChatTarget(chatHwnd, friendName))
            {
                string actualName = GetChatTargetDebugName(chatHwnd);
                LastFailureReason = "채팅창 이름 불일치: 선택 '" + friendName + "', 열린 창 '" + actualName + "'";
                _targetMismatchDetected = true;
                Log($"[ChatTab] 채팅창 대상 불일치 감지 - 닫고 다음 대상으로 이동: expected='{friendName}', actual='{actualName}'");
                // ESC는 1초에 1회, 창이 닫힐 때까지 최대 30회.
                CloseChatWindowForRetry(chatHwnd);
                return false;
            }

            try
            {
                SendContentForeground(msgInput, message, imagePaths, imageFirst, bundle);
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("텍스트 전송") || ex.Message.Contains("이미지 첨부"))
            {
                // 입력/첨부 검증 실패 시 채팅방을 닫고 Ctrl+N부터 처음부터 재시도
                LastFailureReason = ex.Message;
                Log("[ChatTab] 전송 검증 실패 — Ctrl+N 부터 재시도: " + ex.Message);
                CloseChatWindowForRetry(chatHwnd);
                return false;
            }

            ThrowIfStopRequested();
            // 성공 후 1초에 한 번씩 ESC로 창 닫기 (최대 30회 후 WM_CLOSE).
            CloseChatWindowForRetry(chatHwnd);
            return true;
        }

        /// 채팅창 대상 검증: 제목/자동화 트리로 상대 또는 여러 명 이름을 확인.
        private bool IsExpectedChatTarget(IntPtr chatHwnd, string friendName)
        {
            var expected = NormalizeChatTargetName(friendName);
            if (string.IsNullOrEmpty(expected))
                return true;

            string windowTitle = Win32Api.GetWindowTitle(chatHwnd);
            string normalizedWindowTitle = NormalizeChatTargetName(windowTitle);
            string normalizedMainTitle = NormalizeChatTargetName("카카오톡");
            if (!string.IsNullOrEmpty(normalizedWindowTitle) && normalizedWindowTitle != normalizedMainTitle)
            {
                if (normalizedWindowTitle == expected)
                    return true;
                Log($"[ChatTab] 창 제목 검증 실패: title='{windowTitle}', expected='{friendName}'");
                return false;
            }

            foreach (var name in GetTopAreaAutomationNames(chatHwnd))
            {
                var normalizedName = NormalizeChatTargetName(name);
                if (string.IsNullOrEmpty(normalizedName))
                    continue;
                if (normalizedName == expected)
                    return true;
            }

            Log($"[ChatTab] 채팅창 대상명을 확인할 수 없음: expected='{friendName}'");
            return false;
        }

        private string GetChatTargetDebugName(IntPtr chatHwnd)
        {
            var windowTitle = Win32Api.GetWindowTitle(chatHwnd);
            if (!string.IsNullOrWhiteSpace(windowTitle)) return windowTitle;

            var names = GetTopAreaAutomationNames(chatHwnd)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Take(5);
            return string.Join(", ", names);
        }

        private IEnumerable<string> GetTopAreaAutomationNames(IntPtr hwnd)
        {
            var names = new List<string>();
            try
            {
                if (hwnd == IntPtr.Zero || !Win32Api.IsWindow(hwnd)) return names;
                if (!Win32Api.GetWindowRect(hwnd, out var wr)) return names;

                var root = AutomationElement.FromHandle(hwnd);
                var all = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
                int topLimit = wr.Top + Scaled(140);
                foreach (AutomationElement el in all)
                {
                    string name = string.Empty;
                    try { name = el.Current.Name ?? string.Empty; }
                    catch { }
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    try
                    {
                        var br = el.Current.BoundingRectangle;
                        if (!br.IsEmpty && br.Top > topLimit) continue;
                    }
                    catch { }

                    names.Add(name.Trim());
                }
            }
            catch (Exception ex)
            {
                Log("[ChatTab] 대상명 UIA 확인 오류: " + ex.Message);
            }
            return names;
        }

        private static string NormalizeChatTargetName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var s = value.Trim();
            s = RemoveIgnoreCase(s, " - KakaoTalk");
            s = RemoveIgnoreCase(s, " - 카카오톡");
            s = RemoveIgnoreCase(s, "KakaoTalk");
            s = RemoveIgnoreCase(s, "카카오톡");

            return new string(s.Where(ch =>
                !char.IsWhiteSpace(ch) &&
                ch != '"' && ch != '\'' &&
                ch != '·').ToArray());
        }

        private static string RemoveIgnoreCase(string value, string needle)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(needle)) return value ?? string.Empty;
            while (true)
            {
                var idx = value.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return value;
                value = value.Remove(idx, needle.Length);
            }
        }


        /// 채팅창 닫기. 새 채팅창이 없으면 포커스된 자식 컨트롤에 ESC.
        private void CloseChatWindowForRetry(IntPtr chatHwnd)
        {
            // 채팅창을 하나도 열지 못하고 메인창에 머무른 경우
            if (chatHwnd == IntPtr.Zero || chatHwnd == _mainHwnd)
            {
                TryPostEscapeToFocusedChild();
                DelayWithStop(150);
                return;
            }
            CloseChatWindowEscRetry(chatHwnd);
        }

        // 채팅창이 닫힐 때까지 1초에 한 번씩 ESC.
        // 채팅창이 떠 있는 동안 ESC를 누르면 닫히고, 닫히면 그때 루프를 빠져나옴.
        // 업로드 처리 등으로 창이 늦게 닫히는 경우를 대비. 끝까지 안 닫히면 WM_CLOSE.
        private void CloseChatWindowEscRetry(IntPtr chatHwnd)
        {
            for (int attempt = 0; attempt < ChatCloseEscMaxAttempts; attempt++)
            {
                if (_stopRequested) return;
                if (!Win32Api.IsWindow(chatHwnd))
                {
                    if (attempt > 0) Log($"[Close] ESC {attempt + 1}회 만에 닫힘 (업로드 완료 추정)");
                    return;
                }

                Win32Api.BringWindowToFront(chatHwnd);
                Win32Api.ForceFocusToControl(chatHwnd);
                DelayWithStop(80, useScale: false);
                Win32Api.SendKey(Win32Api.VK_ESCAPE);

                DelayWithStop(ChatCloseEscIntervalMs, useScale: false);

                if (!Win32Api.IsWindow(chatHwnd))
                {
                    if (attempt > 0) Log($"[Close] ESC {attempt + 1}회 만에 닫힘 (업로드 완료 추정)");
                    return;
                }
            }

            Log($"[Close] ESC {ChatCloseEscMaxAttempts}회 후에도 안 닫힘 — WM_CLOSE 폴백");
            Win32Api.PostMessage(chatHwnd, Win32Api.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            WaitForWindowClose(chatHwnd, Scaled(2000), pollMs: 150);
        }

        /// 실패 시 메인창에서 포커스된 자식 컨트롤에 ESC를 보내 상태를 되돌림
        private void TryPostEscapeToFocusedChild()
        {
            var focusedChild = Win32Api.GetFocusedHwndOf(_mainHwnd);
            if (focusedChild != IntPtr.Zero && focusedChild != _mainHwnd)
                Win32Api.PostKeyTo(focusedChild, Win32Api.VK_ESCAPE);
        }

        // ─── 유틸 ──────────────────────────────────────────────────

        /// pref.ini에서 custom_dpi 읽기 (폴백: 시스템 DPI on MainHwnd)
        private int ReadKakaoPrefDpi()
        {
            try
            {
                var prefPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Kakao", "KakaoTalk", "pref.ini");
                if (File.Exists(prefPath))
                {
                    foreach (var line in File.ReadAllLines(prefPath))
                    {
                        if (line.Trim().StartsWith("custom_dpi"))
                        {
                            var parts = line.Split('=');
                            if (parts.Length > 1 && int.TryParse(parts[1].Trim(), out int dpi) && dpi > 0)
                            {
                                // UI 스케일 범위(72~480) 벗어난 값은 무시하고 시스템 DPI 폴백
                                if (dpi >= 72 && dpi <= 480)
                                {
                                    Log($"[DPI] pref.ini custom_dpi={dpi}");
                                    return dpi;
                                }
                                else
                                {
                                    Log($"[DPI] pref.ini custom_dpi 비정상값({dpi}) 무시, 시스템 DPI 사용");
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            var sysDpi = Win32Api.GetEffectiveDpi(_mainHwnd);
            if (sysDpi < 72 || sysDpi > 480) sysDpi = 96;   // 시스템 DPI도 비정상이면 96 폴백
            Log($"[DPI] pref.ini 없음, 시스템 DPI={sysDpi} 사용");
            return sysDpi;
        }

        private List<IntPtr> GetKakaoWindows()
        {
            var pids = new HashSet<uint>();
            foreach (var p in Process.GetProcessesByName("KakaoTalk"))
                pids.Add((uint)p.Id);

            var result = new List<IntPtr>();
            Win32Api.EnumWindows((hWnd, _) =>
            {
                Win32Api.GetWindowThreadProcessId(hWnd, out uint wPid);
                if (pids.Contains(wPid) && Win32Api.IsWindowVisible(hWnd))
                    result.Add(hWnd);
                return true;
            }, IntPtr.Zero);
            return result;
        }

        private void WaitForWindowClose(IntPtr hwnd, int timeoutMs, int pollMs = 150)
        {
            if (hwnd == IntPtr.Zero) return;
            for (int elapsed = 0; elapsed < timeoutMs; )
            {
                if (_stopRequested) return;
                if (!Win32Api.IsWindow(hwnd)) return;
                int step = Math.Max(StopCheckIntervalMs, pollMs);
                DelayWithStop(step, useScale: false);
                elapsed += step;
            }
        }

        private void WaitForKakaoResponse(int timeoutMs = 5000, int pollMs = 500)
        {
            if (_mainHwnd == IntPtr.Zero) return;
            for (int elapsed = 0; elapsed < timeoutMs; )
            {
                if (_stopRequested) throw new OperationCanceledException("send_stop");
                if (!Win32Api.IsHungAppWindow(_mainHwnd)) return;
                Log("[안전] 카카오톡 응답 대기 중...");
                int step = Math.Max(StopCheckIntervalMs, pollMs);
                DelayWithStop(step, useScale: false);
                elapsed += step;
            }
        }

        private IntPtr WaitForNewChatWindow(List<IntPtr> before, int timeoutMs, int pollMs = 200)
        {
            var beforeSet = new HashSet<IntPtr>(before);
            for (int elapsed = 0; elapsed < timeoutMs; )
            {
                if (_stopRequested) throw new OperationCanceledException("send_stop");
                var current = GetKakaoWindows();
                foreach (var hwnd in current)
                    if (!beforeSet.Contains(hwnd))
                        return hwnd;
                int step = Math.Max(StopCheckIntervalMs, pollMs);
                DelayWithStop(step, useScale: false);
                elapsed += step;
            }
            return IntPtr.Zero;
        }

    /// 친구 목록 컨트롤 HWND 해석: EVA_VH_ListControl_Dblclk/EVA_VH_ListView 또는 List 컨트롤 중
    /// 이름에 ChatRoom이 없는 것. 못 찾으면 IntPtr.Zero → 메인창 PostMessage 폴백.
    private void ResolveContactListTarget()
    {
        try
        {
                var mainEl = AutomationElement.FromHandle(_mainHwnd);
                var found = FindContactListControl(mainEl);
                if (found != null)
            {
                _contactListHwnd = new IntPtr(found.Current.NativeWindowHandle);
                Log($"[Sender] 친구 목록 HWND: 0x{_contactListHwnd.ToInt64():X}");
            }
            else
            {
                _contactListHwnd = IntPtr.Zero;
                Log("[Sender] 친구 목록 HWND 탐지 실패, 메인창 키 입력으로 진행");
            }
        }
        catch (Exception ex)
        {
            _contactListHwnd = IntPtr.Zero;
            Log($"[Sender] 친구 목록 HWND 탐지 오류: {ex.Message}");
        }
    }

        private static AutomationElement FindContactListControl(AutomationElement mainEl)
        {
            if (mainEl == null) return null;
            var clsCond = new OrCondition(
                new PropertyCondition(AutomationElement.ClassNameProperty, CLASS_FRIEND_LIST),
                new PropertyCondition(AutomationElement.ClassNameProperty, "EVA_VH_ListView"));
            foreach (AutomationElement el in mainEl.FindAll(TreeScope.Descendants, clsCond))
            {
                var info = el.Current;
                var name = info.Name ?? "";
                if (name.IndexOf("ChatRoom", StringComparison.OrdinalIgnoreCase) < 0)
                    return el;
            }
            var listCond = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List);
            foreach (AutomationElement el in mainEl.FindAll(TreeScope.Descendants, listCond))
            {
                var info = el.Current;
                var name = info.Name ?? "";
                if (name.IndexOf("ChatRoom", StringComparison.OrdinalIgnoreCase) < 0)
                    return el;
            }
            return null;
        }

        /// 메인창이 포그라운드가 될 때까지 반복 시도
        private bool EnsureMainForeground(int timeoutMs)
        {
            if (_mainHwnd == IntPtr.Zero) return false;
            for (int elapsed = 0; elapsed < timeoutMs; elapsed += 60)
            {
                if (_stopRequested) return false;
                Win32Api.BringWindowToFront(_mainHwnd);
                Win32Api.ForceFocusToControl(_mainHwnd);
                if (Win32Api.GetForegroundWindow() == _mainHwnd && Win32Api.IsWindow(_mainHwnd) && !Win32Api.IsHungAppWindow(_mainHwnd))
                    return true;
                DelayWithStop(60, useScale: false);
            }
            return Win32Api.GetForegroundWindow() == _mainHwnd && Win32Api.IsWindow(_mainHwnd) && !Win32Api.IsHungAppWindow(_mainHwnd);
        }

        /// Ctrl+F 입력 시까지 반복(이전 쪽 실패 사례 방지)
        private bool OpenFriendSearchWithRetry(int maxAttempts)
        {
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                if (_stopRequested) return false;
                if (!EnsureMainForeground(500))
                {
                    Log($"[안전] 포그라운드 미확보 (시도 {attempt + 1}/{maxAttempts})");
                    DelayWithStop(120, useScale: false);
                    continue;
                }
                FocusWindow(_mainHwnd);
                Win32Api.SendKeyWithModifier(Win32Api.VK_F, Win32Api.VK_CONTROL);
                DelayWithStop(350, useScale: false);
                if (Win32Api.IsWindow(_mainHwnd) && !Win32Api.IsHungAppWindow(_mainHwnd))
                    return true;
                Log($"[안전] Ctrl+F 후 포그라운드 깨짐 (시도 {attempt + 1}/{maxAttempts}) - 재시도");
                DelayWithStop(180, useScale: false);
            }
            return false;
        }

        private static void FocusWindow(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return;
            Win32Api.BringWindowToFront(hwnd);
            Win32Api.ForceFocusToControl(hwnd);
        }

        private void ThrowIfStopRequested()
        {
            if (_stopRequested) throw new OperationCanceledException("send_stop");
        }

        private void DelayWithStop(int baseMs, bool useScale = true)
        {
            int total = useScale ? Scaled(baseMs) : baseMs;
            total = Math.Max(1, total);
            while (total > 0)
            {
                ThrowIfStopRequested();
                int chunk = Math.Min(StopCheckIntervalMs, total);
                Thread.Sleep(chunk);
                total -= chunk;
            }
        }

        private void Log(string msg) => OnLog?.Invoke(msg);

        /// 비정상 DPI값이 들어와도 예외 안 내게 방어
        private static int SafeRoundToInt(double value, int fallback)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
            if (value < int.MinValue || value > int.MaxValue) return fallback;
            try { return (int)Math.Round(value); }
            catch { return fallback; }
        }
    }
}
