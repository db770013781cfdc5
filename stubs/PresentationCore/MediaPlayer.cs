// 替身（stand-in）：Mono 没有 WPF 的 PresentationCore。这里只有 AudioPlayer 用到的成员，
// 什么都不播放，也永远拿不到时长；只在非 Windows 构建时放到 Wc3Sound.exe 旁边。
using System;

namespace System.Windows
{
    /// 时长：替身里永远没有 TimeSpan
    public struct Duration
    {
        public bool HasTimeSpan { get { return false; } }

        public TimeSpan TimeSpan
        {
            get { throw new InvalidOperationException("没有时长"); }
        }
    }
}

namespace System.Windows.Media
{
    /// 媒体播放器：打开、播放、停止、关闭都不出声
    public class MediaPlayer
    {
        public Duration NaturalDuration { get { return new Duration(); } }

        public void Open(Uri source) { }

        public void Play() { }

        public void Stop() { }

        public void Close() { }
    }
}
