/*
 * Drives DeckLinkOutputDevice against a StubDeckLink card and checks what the device reports and
 * how it schedules. One test checks that the mode list and mode support follow the SDI link
 * setting. Another checks that playback starts through audio preroll, that scheduled frames
 * complete in display order, and that stopping flushes the frames still queued. The last two check
 * that a start that fails leaves the device idle with video output disabled, and that a card
 * without playback is refused.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using DeckLinkAPI;
using DeckLinkStub;
using Xunit;

namespace ScreenLink.Tests
{
    public class DeckLinkOutputDeviceTests
    {
        [Fact]
        public void DisplayModes_ListsTheCardsModes_OnlyForItsLink()
        {
            var device = new DeckLinkOutputDevice(new StubDeckLink("Card 1"), new ProfileCallback());
            Assert.Equal("Card 1", device.DisplayName);
            Assert.Equal(StubDeckLink.DisplayModes.Select(m => m.GetDisplayMode()), device.DisplayModes.Select(m => m.GetDisplayMode()));
            Assert.True(device.IsDisplayModeSupported(_BMDDisplayMode.bmdModeHD1080p30, _BMDPixelFormat.bmdFormat8BitYUV));

            // Quad link becomes bmdSupportedVideoModeSDIQuadLink through
            // GetSDIConfigurationVideoModeFlags, and StubDeckLink.DoesSupportVideoMode turns down
            // any dual- or quad-link flag, so no mode is left.
            device.CurrentLinkConfiguration = _BMDLinkConfiguration.bmdLinkConfigurationQuadLink;
            Assert.Empty(device.DisplayModes);
            Assert.False(device.IsDisplayModeSupported(_BMDDisplayMode.bmdModeHD1080p30, _BMDPixelFormat.bmdFormat8BitYUV));
        }

        [Fact]
        public void Playback_PrerollsRuns_CompletesFramesInOrder_AndStops()
        {
            var card = new StubDeckLink("Card 1");
            var device = new DeckLinkOutputDevice(card, new ProfileCallback());
            var completions = new BlockingCollection<DeckLinkScheduledFrameCompletedEventArgs>();
            device.ScheduledFrameCompleted += (sender, e) => completions.Add(e);

            device.StartPlayback(_BMDDisplayMode.bmdModeHD1080p30, _BMDPixelFormat.bmdFormat10BitYUV, _BMDVideoOutputFlags.bmdVideoOutputVANC,
                                 _BMDAudioSampleType.bmdAudioSampleType16bitInteger, 2, null);
            Assert.True(device.IsRunning);
            // Playback starts from the preroll callbacks on the stub's own audio thread, after
            // StartPlayback has returned, so the test polls for up to 5 s.
            Assert.True(SpinWait.SpinUntil(() => card.IsScheduledPlaybackRunning, 5000), "preroll never started playback");

            device.DeckLinkOutput.GetScheduledStreamTime(30000, out var now, out _);
            // Rounds down to a 1080p30 frame boundary (1000 in a 30000 scale) and adds three
            // frames: a stream time of 45500 gives 48000.
            long first = (now / 1000 + 3) * 1000;
            var frames = Enumerable.Range(0, 5).Select(i =>
            {
                device.DeckLinkOutput.CreateVideoFrame(1920, 1080, 1920 * 2, _BMDPixelFormat.bmdFormat8BitYUV, _BMDFrameFlags.bmdFrameFlagDefault, out var frame);
                // The last two are due long after the stop, so they come back flushed.
                device.DeckLinkOutput.ScheduleVideoFrame(frame, first + (i < 3 ? i : 1000 + i) * 1000, 1000, 30000);
                return frame;
            }).ToArray();

            // The stub clock completes the earliest due frame on each tick, so the three near
            // frames must arrive in schedule order as Completed.
            for (int i = 0; i < 3; i++)
            {
                Assert.True(completions.TryTake(out var completed, 5000));
                Assert.Same(frames[i], completed.completedFrame);
                Assert.Equal(_BMDOutputFrameCompletionResult.bmdOutputFrameCompleted, completed.completionResult);
            }

            device.StopPlayback();
            Assert.False(device.IsRunning);
            // The first three items were taken out of the queue. The stub flushes what is left in
            // display-time order, so frames 3 and 4 come next.
            Assert.Equal(frames.Skip(3), completions.Select(e => (IDeckLinkVideoFrame)e.completedFrame).Take(2));
            Assert.All(completions.Take(2), e => Assert.Equal(_BMDOutputFrameCompletionResult.bmdOutputFrameFlushed, e.completionResult));
        }

        [Fact]
        public void StartPlayback_ThatFails_StaysIdle_AndLeavesNoOutputEnabled()
        {
            var device = new DeckLinkOutputDevice(new StubDeckLink("Card 1"), new ProfileCallback());
            // bmdModePALp is not among the stub's four modes, so it is refused before any output
            // is enabled.
            Assert.Throws<DeckLinkStartPlaybackException>(() => device.StartPlayback(_BMDDisplayMode.bmdModePALp, _BMDPixelFormat.bmdFormat8BitYUV,
                _BMDVideoOutputFlags.bmdVideoOutputFlagDefault, _BMDAudioSampleType.bmdAudioSampleType16bitInteger, 2, null));
            Assert.False(device.IsRunning);

            // Audio fails after video output was enabled: video output is disabled again.
            var e = Assert.Throws<DeckLinkStartPlaybackException>(() => device.StartPlayback(_BMDDisplayMode.bmdModeHD1080p30, _BMDPixelFormat.bmdFormat8BitYUV,
                _BMDVideoOutputFlags.bmdVideoOutputFlagDefault, _BMDAudioSampleType.bmdAudioSampleType16bitInteger, 3, null));
            Assert.IsType<System.Runtime.InteropServices.COMException>(e.InnerException);
            Assert.False(device.IsRunning);
            device.DeckLinkOutput.CreateVideoFrame(1920, 1080, 1920 * 2, _BMDPixelFormat.bmdFormat8BitYUV, _BMDFrameFlags.bmdFrameFlagDefault, out var frame);
            // The stub's ScheduleVideoFrame throws only while video output is disabled, so this
            // throw shows that the device disabled it.
            Assert.ThrowsAny<Exception>(() => device.DeckLinkOutput.ScheduleVideoFrame(frame, 0, 1000, 30000));
        }

        [Fact]
        public void CardWithoutPlayback_IsRefused()
        {
            // With supportsPlayback false, the stub leaves the playback bit out of
            // BMDDeckLinkVideoIOSupport.
            Assert.Throws<DeckLinkOutputInvalidException>(() => new DeckLinkOutputDevice(new StubDeckLink("Capture only", supportsPlayback: false), new ProfileCallback()));
        }
    }
}
