/*
 * Tells through UI Automation which list the KakaoTalk main window shows, friends or chats, for
 * the sender's log; Unknown when it can't tell.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Automation;

namespace AutoTalk
{
    /// Which list the KakaoTalk main window shows.
    public enum KakaoView
    {
        Unknown,
        Friends,
        Chats,
    }

    /// Tells, through UI Automation, whether the main window shows the friends list or the chat list.
    public static class KakaoViewDetect
    {
        private const string ClassListControl = "EVA_VH_ListControl_Dblclk";
        private const string ClassListView = "EVA_VH_ListView";

        /// Friends / Chats, or Unknown when it can't tell or UI Automation fails.
        public static KakaoView Detect(IntPtr main)
        {
            if (main == IntPtr.Zero) return KakaoView.Unknown;
            try
            {
                return DetectCore(main);
            }
            catch (Exception)
            {
                return KakaoView.Unknown;
            }
        }

        // Kept apart from Detect so that a missing UI Automation assembly
        // (thrown when this method is compiled) is still caught in Detect.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static KakaoView DetectCore(IntPtr main)
        {
            var root = AutomationElement.FromHandle(main);
            if (root == null) return KakaoView.Unknown;

            var cond = new OrCondition(
                new PropertyCondition(AutomationElement.ClassNameProperty, ClassListControl),
                new PropertyCondition(AutomationElement.ClassNameProperty, ClassListView));

            bool friends = false, chats = false;
            foreach (AutomationElement el in root.FindAll(TreeScope.Descendants, cond))
            {
                AutomationElement.AutomationElementInformation info;
                try { info = el.Current; }
                catch (ElementNotAvailableException) { continue; }

                // only the list that is on screen counts
                if (info.IsOffscreen || info.BoundingRectangle.IsEmpty) continue;

                var name = info.Name ?? string.Empty;
                if (name.IndexOf("ChatRoom", StringComparison.OrdinalIgnoreCase) >= 0)
                    chats = true;
                else
                    friends = true;
            }

            if (chats == friends) return KakaoView.Unknown;   // none, or both on screen
            return chats ? KakaoView.Chats : KakaoView.Friends;
        }
    }
}
