/*
 * Checks ValueOculusWrapNode as vvvv would run it, through NodeHost, against a second simulated
 * runtime and headset that Tracked builds apart from the node. The simulated clock moves on one 75
 * Hz frame per BeginFrameTiming call, whatever the index, so the pose comparisons hold only if the
 * node begins exactly one frame per enabled evaluation. Node poses are expected mirrored along Z,
 * projection matrices are checked as taking row vectors, and cap changes are checked through the
 * lines the host's logger keeps.
 */
using System;
using System.Linq;
using OculusWrap;
using VVVV.Hosting;
using VVVV.Nodes;
using VVVV.Utils.VMath;
using Xunit;

public class NodeTests
{
    // A host whose node is switched on from its first frame and evaluated for that many frames.
    static NodeHost<ValueOculusWrapNode> Enabled(int frames)
    {
        // Enabled is set before any evaluation, so with frames 0 the next Evaluate is the
        // headset's first frame.
        var host = new NodeHost<ValueOculusWrapNode>();
        host.Set("Enabled", 1);
        for (int i = 0; i < frames; i++)
        {
            host.Evaluate();
        }
        return host;
    }

    // What the simulated headset tracks after that many frames, at the time point chosen.
    static OVR.TrackingState Tracked(int frames, Func<OVR.FrameTiming, double> time)
    {
        // A fresh runtime starts the headset at frame 0 with no recentred origin; with frames 0
        // the timing stays default and the time is 0.
        var wrap = new Wrap();
        wrap.Initialize();
        Hmd hmd = wrap.Hmd_CreateDebug(OVR.HmdType.DK2);
        hmd.ConfigureTracking(OVR.TrackingCaps.Orientation | OVR.TrackingCaps.Position, OVR.TrackingCaps.None);
        OVR.FrameTiming timing = default;
        for (int i = 0; i < frames; i++)
        {
            timing = hmd.BeginFrameTiming(0);
        }
        return hmd.GetTrackingState(time(timing));
    }

    static void AssertMirroredAlongZ(OVR.Posef pose, Vector4D orientation, Vector3D position)
    {
        // Mirroring along Z negates the position's Z and the quaternion's X and Y, keeping its Z
        // and W.
        Assert.Equal(new Vector4D(-pose.Orientation.X, -pose.Orientation.Y, pose.Orientation.Z, pose.Orientation.W), orientation);
        Assert.Equal(new Vector3D(pose.Position.X, pose.Position.Y, -pose.Position.Z), position);
    }

    // The row vector of tan angles (x, y) at depth z, projected by m, lands at ndc.
    static void AssertProjects(Matrix4x4 m, double x, double y, double z, params double[] ndc)
    {
        // A tan angle at depth z is the point (x*z, y*z, z); clip coordinate j sums point[i] times
        // row i, column j, and the first three are divided by the fourth.
        double[] point = { x * z, y * z, z, 1 };
        double[] clip = Enumerable.Range(0, 4).Select(j => Enumerable.Range(0, 4).Sum(i => point[i] * m.Values[i * 4 + j])).ToArray();
        for (int i = 0; i < 3; i++)
        {
            Assert.Equal(ndc[i], clip[i] / clip[3], 4);
        }
    }

    [Fact]
    public void EachFrameCountsUpAndTheFirstPutsAPlaceholderSize()
    {
        // Never enabled, the first frame still puts two (1, 1) slices, and FOutput counts
        // evaluations: 2 after the second.
        var host = new NodeHost<ValueOculusWrapNode>();
        host.Evaluate();
        Assert.Equal(2, host.Node.FRenderTargetSize.SliceCount);
        Assert.Equal(new Vector2D(1, 1), host.Node.FRenderTargetSize[0]);
        host.Evaluate();
        Assert.Equal(1, host.Node.FOutput.SliceCount);
        Assert.Equal(2, host.Node.FOutput[0]);
    }

    [Fact]
    public void EnablingPutsTheRenderSetup()
    {
        ValueOculusWrapNode node = Enabled(1).Node;
        Assert.Equal(new Vector2D(1920, 1080), node.FBackBufferSize[0]);
        Vector2D left = node.FRecommenedTexSize[0], right = node.FRecommenedTexSize[1];
        // The right lens' vertical density of 550 against 549 makes the heights differ: 2.66 * 549
        // rounds to 1460 and 2.66 * 550 to 1463, while both widths are 2.15 * 549, rounded to
        // 1180.
        Assert.NotEqual(left.y, right.y);
        Assert.Equal(1, node.FRenderTargetSize.SliceCount);
        Assert.Equal(new Vector2D(left.x + right.x, Math.Max(left.y, right.y)), node.FRenderTargetSize[0]);
        // Tangents left, right, up, down: each eye sees farther outward.
        Vector4D fov = node.FEyeFov[0];
        Assert.True(fov.x > fov.y);
        Assert.Equal(new Vector4D(fov.y, fov.x, fov.z, fov.w), node.FEyeFov[1]);
        Assert.Equal(Math.Round((fov.x + fov.y) * node.FPixelsPerTanAngleAtCenter[0].x), left.x);
        Assert.Equal(Math.Round((fov.z + fov.w) * node.FPixelsPerTanAngleAtCenter[1].y), right.y);
        Assert.True(node.FViewAdjust[0].x > 0);
        Assert.Equal(new Vector3D(-node.FViewAdjust[0].x, 0, 0), node.FViewAdjust[1]);

        Assert.Equal(2, node.FProjectionMatrices.SliceCount);
        for (int eye = 0; eye < 2; eye++)
        {
            Vector4D eyeFov = node.FEyeFov[eye];
            // The top-left corner at depth 0.1 must land at NDC (-1, 1, 0) and the bottom-right at
            // depth 100 at (1, -1, 1), so depth runs 0 to 1 between these planes along +Z.
            AssertProjects(node.FProjectionMatrices[eye], -eyeFov.x, eyeFov.z, 0.1, -1, 1, 0);
            AssertProjects(node.FProjectionMatrices[eye], eyeFov.y, -eyeFov.w, 100, 1, -1, 1);
        }

        // Scale then offset for each eye: its fov spans its half of the render target, top to bottom.
        Assert.Equal(4, node.FRenderScaleAndOffset.SliceCount);
        for (int eye = 0; eye < 2; eye++)
        {
            Vector2D scale = node.FRenderScaleAndOffset[eye * 2], offset = node.FRenderScaleAndOffset[eye * 2 + 1];
            // For the left eye the scale is 2 / 2.15 * 0.25 ≈ 0.2326, so -1.09 * 0.2326 plus an
            // offset of about 0.2535 gives 0 and 1.06 * 0.2326 plus it gives 0.5; the right eye
            // spans 0.5 to 1.
            Assert.Equal(eye / 2.0, -node.FEyeFov[eye].x * scale.x + offset.x, 4);
            Assert.Equal(eye / 2.0 + 0.5, node.FEyeFov[eye].y * scale.x + offset.x, 4);
            Assert.Equal(0, node.FEyeFov[eye].z * scale.y + offset.y, 4);
            Assert.Equal(1, -node.FEyeFov[eye].w * scale.y + offset.y, 4);
        }
    }

    [Fact]
    public void BothEyesGetADistortionMesh()
    {
        ValueOculusWrapNode node = Enabled(1).Node;
        foreach (var (indices, vertices, screenLeft) in new[] { (node.FMeshIndicesLeft, node.FDistortionMeshLeft, -1f), (node.FMeshIndicesRight, node.FDistortionMeshRight, 0f) })
        {
            // Each vertex takes ten slices: screen position, red, green and blue tan angles,
            // time-warp factor and vignette, in the order the asserts below read them.
            int count = vertices.SliceCount / 10;
            Assert.Equal(count * 10, vertices.SliceCount);
            Assert.Equal(0, indices.SliceCount % 3);
            Assert.All(Enumerable.Range(0, indices.SliceCount), i => Assert.InRange(indices[i], 0, count - 1));
            // The first vertex, at the bottom left of the eye's half of the screen: its position,
            // red, green and blue tan angles bent apart, time-warp factor by its column, and a
            // vignette faded out.
            Assert.Equal(new[] { screenLeft, -1 }, new[] { vertices[0], vertices[1] });
            // At the corner u = v = -1 the barrel factor is 1.5 and both tan angles are negative
            // (x = -1.635 for the left eye), so red, scaled by 0.985, is largest and blue, by
            // 1.015, smallest; with chromatic caps off they would be equal.
            Assert.True(vertices[2] > vertices[4] && vertices[4] > vertices[6]);
            Assert.True(vertices[3] > vertices[5] && vertices[5] > vertices[7]);
            Assert.Equal((screenLeft + 1) / 2, vertices[8]);
            Assert.Equal(0, vertices[9]);
        }
    }

    [Fact]
    public void TheHeadIsTrackedAtTheChosenTimePoint()
    {
        // Pin values 0 to 3 pick a timing point; 7, outside that range, is expected to track at
        // the frame's start like 0.
        var points = new (int pin, Func<OVR.FrameTiming, double> time)[]
        {
            (0, t => t.ThisFrameSeconds), (1, t => t.TimewarpPointSeconds), (2, t => t.NextFrameSeconds),
            (3, t => t.ScanoutMidpointSeconds), (7, t => t.ThisFrameSeconds)
        };
        // Not yet evaluated, so the loop's evaluation is headset frame number frame + 1, matching
        // Tracked(frame + 1).
        var host = Enabled(0);
        for (int frame = 0; frame < points.Length; frame++)
        {
            host.Set("TrackingTimePoint", points[frame].pin);
            host.Evaluate();
            OVR.PoseStatef head = Tracked(frame + 1, points[frame].time).HeadPose;
            AssertMirroredAlongZ(head.ThePose, host.Node.FOrientation[0], host.Node.FPosition[0]);
            Assert.Equal(new Vector3D(head.LinearVelocity.X, head.LinearVelocity.Y, -head.LinearVelocity.Z), host.Node.FLinearVelocity[0]);
        }
    }

    [Fact]
    public void TheCameraPosesAreMirroredAlongZ()
    {
        ValueOculusWrapNode node = Enabled(1).Node;
        // The camera poses depend only on the origin, not on time, and neither side has moved it.
        OVR.TrackingState state = Tracked(1, t => t.ThisFrameSeconds);
        AssertMirroredAlongZ(state.CameraPose, node.FCameraOrientation[0], node.FCameraPosition[0]);
        AssertMirroredAlongZ(state.LeveledCameraPose, node.FLeveledCameraOrientation[0], node.FLeveledCameraPosition[0]);
    }

    [Fact]
    public void CapsAreSentAgainOnlyWhenTheirPinsChange()
    {
        var host = Enabled(1);
        int logged = host.Logger.Lines.Count;
        // Both caps start on, so clearing LowPersistence logs DynamicPrediction alone; an
        // unchanged evaluation logs nothing, and two pins changed in one frame log one line.
        host.Set("LowPersistence", 0);
        host.Evaluate();
        host.Evaluate();
        host.Set("LowPersistence", 1);
        host.Set("DynamicPrediction", 0);
        host.Evaluate();
        host.Set("LowPersistence", 0);
        host.Evaluate();
        Assert.Equal(new[] { "Debug: Oculus:  DynamicPrediction", "Debug: Oculus:  LowPersistence", "Debug: Oculus:  None" }, host.Logger.Lines.Skip(logged));
    }

    [Fact]
    public void PositionalTrackingFollowsItsPin()
    {
        var host = Enabled(2);
        host.Set("EnablePositionalTracking", 0);
        host.Evaluate();
        Assert.Equal((int)OVR.StatusBits.OrientationTracked, host.Node.FTrackingStatusFlags[0]);
        Assert.Equal(0, host.Node.FPosition[0].x);
        host.Set("EnablePositionalTracking", 1);
        host.Evaluate();
        Assert.Equal((int)(OVR.StatusBits.OrientationTracked | OVR.StatusBits.PositionTracked), host.Node.FTrackingStatusFlags[0]);
        Assert.NotEqual(0, host.Node.FPosition[0].x);
    }

    [Fact]
    public void RecenteringPutsTheHeadAtTheOrigin()
    {
        var host = Enabled(3);
        Assert.NotEqual(0, host.Node.FOrientation[0].y);
        host.Set("FRecenterPose", 1);
        // Exact zeros need the node to recenter before beginning the frame and to track at its
        // start, since RecenterPose takes the start of the next frame to begin as the origin.
        host.Evaluate();
        Vector4D orientation = host.Node.FOrientation[0];
        Vector3D position = host.Node.FPosition[0];
        Assert.Equal(new[] { 0, 0, 0, 1.0 }, new[] { orientation.x, orientation.y, orientation.z, orientation.w });
        Assert.Equal(new[] { 0, 0, 0.0 }, new[] { position.x, position.y, position.z });
        // Turned from the origin, the head sways along Z too, and its velocity points where it goes.
        host.Evaluate();
        Assert.Equal(Math.Sign(host.Node.FPosition[0].z), Math.Sign(host.Node.FLinearVelocity[0].z));
    }

    [Fact]
    public void DisablingReleasesTheHeadsetAndEnablingStartsAFreshOne()
    {
        var host = Enabled(1);
        Vector4D first = host.Node.FOrientation[0];
        host.Evaluate();
        Vector4D last = host.Node.FOrientation[0];
        host.Set("Enabled", 0);
        host.Evaluate();
        Assert.Equal("Debug: Oculus:  Disposed:True", host.Logger.Lines.Last());
        host.Set("LowPersistence", 0);
        host.Set("EnablePositionalTracking", 0);
        host.Evaluate();
        // While disabled, an evaluation leaves the outputs as the last enabled frame put them,
        // even with pins changed.
        Assert.Equal(last, host.Node.FOrientation[0]);
        host.Set("Enabled", 1);
        host.Evaluate();
        // The fresh headset gets the caps and tracking that the pins now hold.
        Assert.Equal(new[] { "Debug: Oculus:  Finished Initialization", "Debug: Oculus:  DynamicPrediction", "Debug: Oculus:  Disable PositionalTracking" }, host.Logger.Lines.TakeLast(3));
        Assert.Equal(2, host.Logger.Lines.Count(line => line.EndsWith("Finished Initialization")));
        // The fresh headset restarts at frame 0 with no origin, so its first pose equals the very
        // first one.
        Assert.Equal(first, host.Node.FOrientation[0]);
    }
}
