using SynoVo.Media;

namespace SynoVo.Tests;

public class FlowTests
{
    static readonly DateTimeOffset T0 = new(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
    static DateTimeOffset At(int ms) => T0.AddMilliseconds(ms);

    [Fact]
    public void VideoAck_round_trips_and_needs_sixteen_bytes()
    {
        // High bits are set in both numbers to catch sign or truncation errors; 16 bytes is 4 + 4
        // + 8.
        var ack = new VideoAck(7, 0xFFFFFFF0, 0x8000000000000001);
        var bytes = ack.Encode();
        Assert.Equal(VideoAck.Size, bytes.Length);
        // A trailing byte is ignored, 15 bytes are refused, and a refused decode leaves the
        // default value.
        Assert.True(VideoAck.TryDecode([.. bytes, 9], out var decoded));
        Assert.Equal(ack, decoded);
        Assert.False(VideoAck.TryDecode(bytes.AsSpan(0, 15), out decoded));
        Assert.Equal(default, decoded);
    }

    /// <summary>
    /// Bit i of the mask stands for highest - 1 - i, e.g. with 10 and 0b101, bits 0 and 2 are 9 and
    /// 7. Covers is false only ahead of highest; 36 is 64 behind 100 and still read, 35 is covered
    /// but past the mask.
    /// </summary>
    [Theory]
    [InlineData(10u, 0b101UL, 10u, true, true)]
    [InlineData(10u, 0b101UL, 9u, true, true)]
    [InlineData(10u, 0b101UL, 8u, true, false)]
    [InlineData(10u, 0b101UL, 7u, true, true)]
    [InlineData(10u, ulong.MaxValue, 11u, false, false)]
    [InlineData(1u, 0b10UL, 0xFFFFFFFFu, true, true)]
    [InlineData(1u, 0b01UL, 0xFFFFFFFFu, true, false)]
    [InlineData(100u, ulong.MaxValue, 36u, true, true)]
    [InlineData(100u, ulong.MaxValue, 35u, true, false)]
    public void VideoAck_Covers_and_Received_read_the_mask_across_the_wrap(uint highest, ulong mask, uint frame, bool covers, bool received)
    {
        var ack = new VideoAck(0, highest, mask);
        Assert.Equal((covers, received), (ack.Covers(frame), ack.Received(frame)));
    }

    [Fact]
    public void VideoReceiveLog_shifts_the_mask_across_the_wrap_and_forgets_beyond_64()
    {
        var log = new VideoReceiveLog();
        // 1 is three past 0xFFFFFFFE, so the old highest lands on bit 2.
        log.Received(0xFFFFFFFE);
        log.Received(1);
        Assert.Equal((1u, 0b100UL), (log.Highest, log.Mask));
        log.Received(0xFFFFFFFF);
        log.Received(1);
        // A repeat of 1 changes nothing, and 70 behind is beyond the 64 bits the mask holds.
        log.Received(unchecked(1u - 70));
        Assert.Equal((1u, 0b110UL), (log.Highest, log.Mask));
        var ack = new VideoAck(0, log.Highest, log.Mask);
        Assert.True(ack.Received(0xFFFFFFFF) && ack.Received(0xFFFFFFFE));
        Assert.False(ack.Received(0));
        // A jump of 64 pushes the old highest 1 onto bit 63 and shifts every older bit out.
        log.Received(65);
        Assert.Equal((65u, 1UL << 63), (log.Highest, log.Mask));
        // 65 ahead clears the mask entirely.
        log.Received(130);
        Assert.Equal((130u, 0UL), (log.Highest, log.Mask));
    }

    [Fact]
    public void FlowControl_limits_frames_and_bytes_in_transit_but_admits_one_into_an_empty_pipe()
    {
        var bytesBound = new VideoFlowControl();
        Assert.True(bytesBound.CanSend(T0));
        // One frame the size of the whole window still goes into an empty pipe, then nothing more.
        bytesBound.OnSent(1, (int)VideoFlowControl.InitialWindow, T0);
        Assert.False(bytesBound.CanSend(T0));

        var framesBound = new VideoFlowControl();
        for (uint id = 1; id <= VideoFlowControl.MaxFramesInTransit; id++)
        {
            Assert.True(framesBound.CanSend(T0));
            framesBound.OnSent(id, 1000, T0);
        }
        Assert.False(framesBound.CanSend(T0));
        Assert.Equal((4, 4000L), (framesBound.FramesInTransit, framesBound.BytesInTransit));
    }

    [Fact]
    public void FlowControl_window_grows_only_when_it_limited_and_shrinks_on_queueing()
    {
        var flow = new VideoFlowControl();
        flow.OnSent(1, 1000, T0);
        flow.OnAck(new VideoAck(1, 1, 0), At(50));
        Assert.Equal((VideoFlowControl.InitialWindow, TimeSpan.FromMilliseconds(50)), (flow.Window, flow.RoundTrip));

        // Held back by the frame cap alone, far below the window: no growth.
        for (uint id = 2; id <= 5; id++) flow.OnSent(id, 1000, At(100));
        Assert.False(flow.CanSend(At(100)));
        flow.OnAck(new VideoAck(5, 5, 0b111), At(150));
        Assert.Equal((VideoFlowControl.InitialWindow, 0L), (flow.Window, flow.BytesInTransit));

        // Only a send held back by bytes lets the next ack double the window.
        flow.OnSent(6, (int)VideoFlowControl.InitialWindow, At(200));
        Assert.False(flow.CanSend(At(200)));
        flow.OnAck(new VideoAck(6, 6, 0), At(250));
        var grown = 2 * VideoFlowControl.InitialWindow;
        Assert.Equal((grown, 0L), (flow.Window, flow.BytesInTransit));

        flow.OnSent(7, 1000, At(300));
        // All frames were received, so the cut to 0.8 comes from the round trip rising from 50 to
        // 200 ms.
        flow.OnAck(new VideoAck(7, 7, ulong.MaxValue), At(500));
        Assert.Equal((long)(grown * 0.8), flow.Window);
    }

    [Fact]
    public void FlowControl_holds_frames_far_ahead_of_the_viewers_decode_while_acks_come()
    {
        var flow = new VideoFlowControl();
        for (uint id = 1; id <= 8; id++)
        {
            flow.OnSent(id, 100, T0);
            // These acks clear every frame from transit but leave the first field at 0.
            if (id % 4 == 0) flow.OnAck(new VideoAck(0, id, ulong.MaxValue), At(10));
        }
        Assert.Equal(0, flow.FramesInTransit);
        // Eight frames sent and none applied holds sending even though nothing is in transit.
        Assert.False(flow.CanSend(At(10)));
        flow.OnAck(new VideoAck(1, 8, ulong.MaxValue), At(20));
        Assert.True(flow.CanSend(At(20)));
        // A reordered older ack cannot pull the apply counter back.
        flow.OnAck(new VideoAck(0, 8, ulong.MaxValue), At(30));
        Assert.True(flow.CanSend(At(30)));
        flow.OnSent(9, 100, At(30));
        // Sending resumes exactly 1000 ms after frame 9 went out, with no further ack.
        Assert.False(flow.CanSend(At(1029)));
        Assert.True(flow.CanSend(At(1030)));
    }

    [Fact]
    public void FlowControl_reads_loss_from_the_mask_in_wrap_order_and_reports_each_id_once()
    {
        var flow = new VideoFlowControl();
        flow.OnSent(0xFFFFFFFE, 1000, T0);
        flow.OnSent(0xFFFFFFFF, 1000, T0);
        flow.OnSent(0, 1000, T0);
        flow.OnSent(1, 1000, T0);
        // Highest 0 with mask 0b10 marks 0xFFFFFFFE received and 0xFFFFFFFF missing; frame 1 is
        // still in transit.
        flow.OnAck(new VideoAck(0, 0, 0b10), At(20));
        Assert.Equal((1, 1000L), (flow.FramesInTransit, flow.BytesInTransit));
        // One loss cuts the window to 0.7.
        Assert.Equal((long)(VideoFlowControl.InitialWindow * 0.7), flow.Window);
        List<uint> confirmed = [], lost = [];
        flow.Collect(At(21), confirmed, lost);
        Assert.Equal([0xFFFFFFFE, 0u], confirmed);
        Assert.Equal([0xFFFFFFFFu], lost);
        confirmed.Clear();
        lost.Clear();
        // Ids already reported are not reported again.
        flow.Collect(At(22), confirmed, lost);
        Assert.Empty(confirmed);
        Assert.Empty(lost);
    }

    [Fact]
    public void FlowControl_calls_a_frame_lost_after_the_timeout_plus_its_send_time()
    {
        var flow = new VideoFlowControl();
        flow.OnSent(1, 262_144, T0);
        List<uint> confirmed = [], lost = [];
        // No round trip yet: one second, plus one second for 256 KiB at the rate floor.
        flow.Collect(At(2000), confirmed, lost);
        Assert.Empty(lost);
        flow.Collect(At(2001), confirmed, lost);
        Assert.Equal([1u], lost);
        // A frame called lost also leaves transit and cuts the window to 0.7.
        Assert.Equal((0L, (long)(VideoFlowControl.InitialWindow * 0.7)), (flow.BytesInTransit, flow.Window));
    }

    [Fact]
    public void QualityGovernor_drops_in_steps_to_MaxDrop_and_recovers_slowly()
    {
        var governor = new QualityGovernor();
        var ms = 0;
        governor.Sample(true, At(ms));
        var offsets = new List<int>();
        // Each entry is one second of ten samples and counts how many were limited.
        foreach (var limited in new[] { 7, 7, 7, 7, 7, 5, 0, 0, 0, 0, 0, 0 })
        {
            for (var i = 0; i < 10; i++) governor.Sample(i < limited, At(ms += 100));
            offsets.Add(governor.Offset);
        }
        // 7 of 10 drops by 10 until the floor of -35, 5 of 10 holds, and clean seconds give back 5
        // on every third one.
        Assert.Equal([-10, -20, -30, -35, -35, -35, -35, -35, -30, -30, -30, -25], offsets);
    }
}
