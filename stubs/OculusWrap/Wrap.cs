// Stand-in for OculusWrap and the Oculus runtime: the runtime, simulated, with no headset attached.
using System;
using System.Collections.Generic;

namespace OculusWrap
{
    public class Wrap : IDisposable
    {
        readonly List<Hmd> created = new List<Hmd>();
        bool running;

        public bool Disposed { get; private set; }

        public void Initialize()
        {
            running = true;
        }

        // No headset can be attached to this machine.
        public int Hmd_Detect()
        {
            Running();
            return 0;
        }

        // There is no attached headset to give, whatever the index.
        public Hmd Hmd_Create(int index)
        {
            Running();
            return null;
        }

        public Hmd Hmd_CreateDebug(OVR.HmdType type)
        {
            Running();
            var hmd = new Hmd(type);
            created.Add(hmd);
            return hmd;
        }

        // The off-centre perspective projection of fov, mapping depth znear..zfar to 0..1. The
        // matrix takes column vectors; the view looks along -Z when right-handed, along +Z when not.
        public OVR.Matrix4f Matrix4f_Projection(OVR.FovPort fov, float znear, float zfar, bool rightHanded)
        {
            float handedness = rightHanded ? -1 : 1;
            Hmd.TanToNdc(fov, out OVR.Vector2f scale, out OVR.Vector2f offset);
            return new OVR.Matrix4f
            {
                M11 = scale.X, M13 = -handedness * offset.X,
                M22 = scale.Y, M23 = -handedness * offset.Y,
                M33 = handedness * zfar / (zfar - znear), M34 = znear * zfar / (znear - zfar),
                M43 = handedness
            };
        }

        public void Dispose()
        {
            created.ForEach(hmd => hmd.Release());
            created.Clear();
            running = false;
            Disposed = true;
        }

        void Running()
        {
            if (!running)
            {
                throw new InvalidOperationException("The runtime is not initialized.");
            }
        }
    }
}
