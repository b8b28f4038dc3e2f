// Stand-in for OculusWrap and the Oculus runtime: a simulated headset. Its display runs at 75 Hz,
// the head on it turns steadily about the vertical axis and sways sideways, and a fixed tracking
// camera stands in front of the user.
using System;

namespace OculusWrap
{
    public class Hmd
    {
        const double FrameSeconds = 1 / 75.0;
        const double YawPerSecond = 0.5, SwayMetres = 0.05, SwayPerSecond = Math.PI;
        const double CameraHeight = 0.2, CameraDistance = 1, CameraPitch = -0.3;
        const float HalfEyeDistance = 0.032f;
        const int MeshCells = 8;

        readonly OVR.Vector2f[] pixelsPerTanAngle;
        bool released;
        OVR.TrackingCaps trackingCaps;
        int frames;
        double originYaw, originX;

        internal Hmd(OVR.HmdType type)
        {
            ProductName = "Oculus Rift " + type;
            Resolution = new OVR.Sizei(1920, 1080);
            // Each eye sees a little farther outward than inward.
            DefaultEyeFov = new[] { Fov(1.09f, 1.06f), Fov(1.06f, 1.09f) };
            // The two lenses differ slightly, so the right eye's vertical density is a little higher.
            pixelsPerTanAngle = new[] { new OVR.Vector2f(549, 549), new OVR.Vector2f(549, 550) };
        }

        public string ProductName { get; }
        public OVR.Sizei Resolution { get; }
        public OVR.FovPort[] DefaultEyeFov { get; }

        static OVR.FovPort Fov(float leftTan, float rightTan)
        {
            return new OVR.FovPort { UpTan = 1.33f, DownTan = 1.33f, LeftTan = leftTan, RightTan = rightTan };
        }

        public OVR.Sizei GetFovTextureSize(OVR.EyeType eye, OVR.FovPort fov, float pixelsPerDisplayPixel)
        {
            Live();
            OVR.Vector2f density = pixelsPerTanAngle[(int)eye];
            return new OVR.Sizei((int)Math.Round((fov.LeftTan + fov.RightTan) * density.X * pixelsPerDisplayPixel),
                                 (int)Math.Round((fov.UpTan + fov.DownTan) * density.Y * pixelsPerDisplayPixel));
        }

        public OVR.EyeRenderDesc GetRenderDesc(OVR.EyeType eye, OVR.FovPort fov)
        {
            Live();
            return new OVR.EyeRenderDesc
            {
                Fov = fov,
                PixelsPerTanAngleAtCenter = pixelsPerTanAngle[(int)eye],
                ViewAdjust = new OVR.Vector3f(eye == OVR.EyeType.Left ? HalfEyeDistance : -HalfEyeDistance, 0, 0)
            };
        }

        // A tan angle t falls at t * scale - offset in normalized device coordinates (Y up), where the
        // edges of fov fall at -1 and 1.
        internal static void TanToNdc(OVR.FovPort fov, out OVR.Vector2f scale, out OVR.Vector2f offset)
        {
            scale = new OVR.Vector2f(2 / (fov.LeftTan + fov.RightTan), 2 / (fov.UpTan + fov.DownTan));
            offset = new OVR.Vector2f((fov.RightTan - fov.LeftTan) / (fov.LeftTan + fov.RightTan),
                                      (fov.UpTan - fov.DownTan) / (fov.UpTan + fov.DownTan));
        }

        // uvScaleOffset holds the scale and then the offset that map a tan angle into the viewport's
        // part of the texture, V growing downward.
        public void GetRenderScaleAndOffset(OVR.FovPort fov, OVR.Sizei textureSize, OVR.Recti renderViewport, out OVR.Vector2f[] uvScaleOffset)
        {
            Live();
            TanToNdc(fov, out OVR.Vector2f scale, out OVR.Vector2f offset);
            float halfWidth = renderViewport.Size.Width / 2f / textureSize.Width;
            float halfHeight = renderViewport.Size.Height / 2f / textureSize.Height;
            uvScaleOffset = new[]
            {
                new OVR.Vector2f(scale.X * halfWidth, -scale.Y * halfHeight),
                new OVR.Vector2f((1 - offset.X) * halfWidth + (float)renderViewport.Position.X / textureSize.Width,
                                 (1 + offset.Y) * halfHeight + (float)renderViewport.Position.Y / textureSize.Height)
            };
        }

        // A grid over the eye's half of the screen, bottom left first, two triangles a cell.
        public void CreateDistortionMesh(OVR.EyeType eye, OVR.FovPort fov, OVR.DistortionCaps caps, out ushort[] indices, out OVR.DistortionVertex[] vertices)
        {
            Live();
            const int side = MeshCells + 1;
            float spread = (caps & OVR.DistortionCaps.Chromatic) != 0 ? 0.015f : 0;
            vertices = new OVR.DistortionVertex[side * side];
            indices = new ushort[MeshCells * MeshCells * 6];
            for (int i = 0; i < vertices.Length; i++)
            {
                // u and v run from -1 to 1 across the eye's half of the screen.
                float u = 2f * (i % side) / MeshCells - 1, v = 2f * (i / side) / MeshCells - 1;
                // The lens' barrel distortion shows the outer parts of the screen at wider angles.
                float barrel = 1 + 0.25f * (u * u + v * v);
                var tan = new OVR.Vector2f((-fov.LeftTan + (u + 1) / 2 * (fov.LeftTan + fov.RightTan)) * barrel,
                                           (-fov.DownTan + (v + 1) / 2 * (fov.UpTan + fov.DownTan)) * barrel);
                float screenX = (u + 1) / 2 - (eye == OVR.EyeType.Left ? 1 : 0);
                vertices[i] = new OVR.DistortionVertex
                {
                    ScreenPosNDC = new OVR.Vector2f(screenX, v),
                    // Red bends least and blue most.
                    TanEyeAnglesR = new OVR.Vector2f(tan.X * (1 - spread), tan.Y * (1 - spread)),
                    TanEyeAnglesG = tan,
                    TanEyeAnglesB = new OVR.Vector2f(tan.X * (1 + spread), tan.Y * (1 + spread)),
                    // The display scans out from the left edge of the screen to the right.
                    TimeWarpFactor = (screenX + 1) / 2,
                    VignetteFactor = Math.Min(1, 4 * (1 - Math.Max(Math.Abs(u), Math.Abs(v))))
                };
            }
            for (int cell = 0; cell < MeshCells * MeshCells; cell++)
            {
                int corner = cell / MeshCells * side + cell % MeshCells;
                int[] triangles = { corner, corner + 1, corner + side, corner + 1, corner + side + 1, corner + side };
                for (int k = 0; k < 6; k++)
                {
                    indices[cell * 6 + k] = (ushort)triangles[k];
                }
            }
        }

        // The simulated display has no persistence or prediction to change.
        public void SetEnabledCaps(OVR.HmdCaps caps)
        {
            Live();
        }

        // The simulated head offers every cap, so the required ones always hold.
        public void ConfigureTracking(OVR.TrackingCaps supportedCaps, OVR.TrackingCaps requiredCaps)
        {
            Live();
            trackingCaps = supportedCaps;
        }

        // Each call begins the next frame, whatever the index: runs repeat exactly.
        public OVR.FrameTiming BeginFrameTiming(uint frameIndex)
        {
            Live();
            double start = frames++ * FrameSeconds;
            return new OVR.FrameTiming
            {
                ThisFrameSeconds = start,
                TimewarpPointSeconds = start + FrameSeconds / 4,
                ScanoutMidpointSeconds = start + FrameSeconds / 2,
                NextFrameSeconds = start + FrameSeconds
            };
        }

        // The head's yaw and position now, at the start of the frame to begin next, become the origin.
        public void RecenterPose()
        {
            Live();
            double now = frames * FrameSeconds;
            originYaw = YawPerSecond * now;
            originX = SwayMetres * Math.Sin(SwayPerSecond * now);
        }

        public OVR.TrackingState GetTrackingState(double absTime)
        {
            Live();
            bool position = (trackingCaps & OVR.TrackingCaps.Position) != 0;
            var state = new OVR.TrackingState
            {
                StatusFlags = OVR.StatusBits.OrientationTracked | (position ? OVR.StatusBits.PositionTracked : 0),
                CameraPose = Relative(Math.PI, CameraPitch, 0, CameraHeight, -CameraDistance),
                LeveledCameraPose = Relative(Math.PI, 0, 0, CameraHeight, -CameraDistance)
            };
            state.HeadPose.ThePose = Relative(YawPerSecond * absTime, 0, SwayMetres * Math.Sin(SwayPerSecond * absTime), 0, 0);
            if (position)
            {
                state.HeadPose.LinearVelocity = Turned(SwayMetres * SwayPerSecond * Math.Cos(SwayPerSecond * absTime), 0, 0);
            }
            else
            {
                state.HeadPose.ThePose.Position = new OVR.Vector3f();
            }
            return state;
        }

        // A pose given by yaw (about Y), then pitch (about X), and position, seen from the origin.
        OVR.Posef Relative(double yaw, double pitch, double x, double y, double z)
        {
            yaw -= originYaw;
            return new OVR.Posef
            {
                Orientation = new OVR.Quaternionf
                {
                    X = (float)(Math.Cos(yaw / 2) * Math.Sin(pitch / 2)),
                    Y = (float)(Math.Sin(yaw / 2) * Math.Cos(pitch / 2)),
                    Z = (float)(-Math.Sin(yaw / 2) * Math.Sin(pitch / 2)),
                    W = (float)(Math.Cos(yaw / 2) * Math.Cos(pitch / 2))
                },
                Position = Turned(x - originX, y, z)
            };
        }

        // The vector turned about Y by the origin's yaw, backward.
        OVR.Vector3f Turned(double x, double y, double z)
        {
            double cos = Math.Cos(originYaw), sin = Math.Sin(originYaw);
            return new OVR.Vector3f((float)(x * cos - z * sin), (float)y, (float)(x * sin + z * cos));
        }

        internal void Release()
        {
            released = true;
        }

        void Live()
        {
            if (released)
            {
                throw new ObjectDisposedException(nameof(Hmd), "The headset was released.");
            }
        }
    }
}
