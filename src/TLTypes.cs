/*
 * Declares the timeline's shared types: a bit-flag set of mark kinds, enumerations of zoom steps
 * and scrollbar parts, and handler signatures for a selected time range, a seek position, and a
 * mouse event with its line, time, marks, text and point.
 */
using System;
using System.Drawing;
using Ixdalin.VideoSDK.MediaDatabase;

namespace Ixdalin.VideoSDK.Timeline
{
    /// <summary>
    /// Every value is its own bit, so kinds combine with |; No is the empty set, and
    /// MotionRecording | Bookmark gives 0x84.
    /// </summary>
    [Flags]
    public enum MarkTypes
    {
        No = 0,
        NoRecording = 0x1,
        NormalRecording = 0x2,
        MotionRecording = 0x4,
        InputAlarmRecording = 0x8,
        VideoLossRecording = 0x10,
        Audio = 0x20,
        AtmPos = 0x40,
        Bookmark = 0x80,
        AudioGraph = 0x100,
        MotionGraph = 0x200,
        VcaGraph = 0x400,
        Protected = 0x800,
        Clipmark = 0x1000,
        Selection = 0x2000,
        Offline = 0x4000,
        ProgressBar = 0x8000,
        Accentuation = 0x10000,
    }

    public enum ZoomSteps
    {
        _1_min,
        _15_min,
        _1_h,
        _12_h,
        _1_d,
        _7_d,
        _31_d,
    }

    /// <summary>
    /// The parts of the timeline scrollbar that SetScrollbarElement can give a bitmap.
    /// </summary>
    public enum ScrollbarElements
    {
        ArrowUp,
        ArrowDown,
        Track,
        Thumb,
    }

    public delegate void SelectedTimeRangeHandler(ITimeInterval range);
    public delegate void SeekPerformedHandler(Time64 position);
    public delegate void TimelineMouseHandler(ILine line, Time64 position, MarkTypes marks, string text, Point point);
}
