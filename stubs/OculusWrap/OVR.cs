// Stand-in for OculusWrap and the Oculus runtime: the value types and enums that the node names.
using System;

namespace OculusWrap
{
    public class OVR
    {
        /// <summary>
        /// Only DK2 is defined in this stub, while OculusWrap's HmdType also names other headset
        /// models.
        /// </summary>
        public enum HmdType { DK2 }

        public enum EyeType { Left, Right }

        [Flags]
        public enum HmdCaps { None = 0, LowPersistence = 1, DynamicPrediction = 2 }

        [Flags]
        public enum TrackingCaps { None = 0, Orientation = 1, MagYawCorrection = 2, Position = 4 }

        [Flags]
        public enum DistortionCaps { Chromatic = 1 }

        [Flags]
        public enum StatusBits { OrientationTracked = 1, PositionTracked = 2 }

        public struct Vector2i
        {
            public int X, Y;
            public Vector2i(int x, int y) { X = x; Y = y; }
        }

        public struct Sizei
        {
            public int Width, Height;
            public Sizei(int width, int height) { Width = width; Height = height; }
        }

        public struct Recti
        {
            public Vector2i Position;
            public Sizei Size;
        }

        public struct Vector2f
        {
            public float X, Y;
            public Vector2f(float x, float y) { X = x; Y = y; }
        }

        public struct Vector3f
        {
            public float X, Y, Z;
            public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        }

        public struct Quaternionf
        {
            public float X, Y, Z, W;
        }

        public struct Posef
        {
            public Quaternionf Orientation;
            public Vector3f Position;
        }

        public struct PoseStatef
        {
            public Posef ThePose;
            public Vector3f LinearVelocity;
        }

        public struct TrackingState
        {
            public PoseStatef HeadPose;
            public Posef CameraPose;
            public Posef LeveledCameraPose;
            public StatusBits StatusFlags;
        }

        public struct FrameTiming
        {
            public double ThisFrameSeconds, TimewarpPointSeconds, ScanoutMidpointSeconds, NextFrameSeconds;
        }

        public struct FovPort
        {
            public float UpTan, DownTan, LeftTan, RightTan;
        }

        public struct EyeRenderDesc
        {
            public FovPort Fov;
            public Vector2f PixelsPerTanAngleAtCenter;
            public Vector3f ViewAdjust;
        }

        public struct Matrix4f
        {
            public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;
        }

        public struct DistortionVertex
        {
            public Vector2f ScreenPosNDC;
            public float TimeWarpFactor, VignetteFactor;
            public Vector2f TanEyeAnglesR, TanEyeAnglesG, TanEyeAnglesB;
        }
    }
}
