/*
 * A vvvv plugin node that drives an Oculus Rift through the OculusWrap library. When Enabled
 * switches to true, InitializeDevice creates the runtime and an HMD and publishes the fixed
 * rendering data once: per-eye texture sizes, field of view, projection matrices, viewport scale
 * and offset, and distortion meshes. Evaluate then sends the caps and tracking pins to the device.
 * On each Evaluate with a device present, it samples tracking at the chosen time point and writes
 * the head, camera and leveled camera poses to single-slice outputs. The hmd field is the shared
 * state, and every device step in Evaluate checks that it is non-null.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.VColor;
using VVVV.Utils.VMath;
using VVVV.Core.Logging;

using OculusWrap;
using OvrWrap = OculusWrap.OVR;

namespace VVVV.Nodes
{
    #region PluginInfo
    // Registers the node with vvvv as OculusWrap in the Value category; the host finds the pins
    // below through their Input and Output attributes.
    [PluginInfo(Name = "OculusWrap",
                Category = "Value",
                Help = "Basic template with one value in/out",
                Tags = "")]
    #endregion PluginInfo
    public class ValueOculusWrapNode : IPluginEvaluate
    {
        #region fields & pins

        /// <summary>
        /// Only slice 0 of each input spread is read. A change of Enabled to true runs
        /// InitializeDevice, and a change to false disposes the wrapper.
        /// </summary>
        [Input("Enabled")]
        IDiffSpread<bool> FEnabled;
        [Input("LowPersistence", DefaultValue = 1)]
        IDiffSpread<bool> FLowPersistence;
        [Input("DynamicPrediction", DefaultValue = 1)]
        IDiffSpread<bool> FDynamicPrediction;
        /// <summary>
        /// Chooses the frame-timing instant at which tracking is sampled in Evaluate: 0 this frame,
        /// 1 timewarp point, 2 next frame, 3 scanout midpoint. Any other value falls back to 0.
        /// </summary>
        [Input("TrackingTimePoint", DefaultValue = 0)]
        IDiffSpread<int> FTrackingTimePoint;
        [Input("EnablePositionalTracking", DefaultValue = 1)]
        IDiffSpread<bool> FEnablePositionalTracking;
        /// <summary>
        /// RecenterPose runs on any change of this pin, so switching it on and switching it off
        /// each recenter once.
        /// </summary>
        [Input("FRecenterPose", DefaultValue = 0)]
        IDiffSpread<bool> FRecenterPose;



        /// <summary>
        /// Incremented by one on every Evaluate, so it counts evaluations since the node was
        /// created.
        /// </summary>
        [Output("Output")]
        public ISpread<double> FOutput;


        [Output("BackBufferSize")]
        public ISpread<Vector2D> FBackBufferSize;
        [Output("RecommenedTexSize")]
        public ISpread<Vector2D> FRecommenedTexSize;
        [Output("RenderTargetSize")]
        public ISpread<Vector2D> FRenderTargetSize;
        /// <summary>
        /// Four slices: 0 and 1 hold the two vectors GetRenderScaleAndOffset returns for the left
        /// eye, in its order, and 2 and 3 hold the same for the right eye.
        /// </summary>
        [Output("RenderScaleAndOffset")]
        public ISpread<Vector2D> FRenderScaleAndOffset;

        /// <summary>
        /// Two slices, left eye then right eye, each holding LeftTan, RightTan, UpTan and DownTan
        /// in x, y, z and w.
        /// </summary>
        [Output("EyeFov")]
        public ISpread<Vector4D> FEyeFov;
        [Output("PixelsPerTanAngleAtCenter")]
        public ISpread<Vector2D> FPixelsPerTanAngleAtCenter;
        [Output("ViewAdjust")]
        public ISpread<Vector3D> FViewAdjust;

        [Output("Orientation")]
        public ISpread<Vector4D> FOrientation;
        [Output("Position")]
        public ISpread<Vector3D> FPosition;
        [Output("LinearVelocity")]
        public ISpread<Vector3D> FLinearVelocity;

        /// <summary>
        /// Two slices, left eye then right eye, written once in InitializeDevice and not updated
        /// per frame.
        /// </summary>
        [Output("Projection")]
        public ISpread<Matrix4x4> FProjectionMatrices;

        [Output("MeshIndicesLeft")]
        public ISpread<int> FMeshIndicesLeft;
        /// <summary>
        /// Vertices are flattened to ten floats each (see OutputDistortionMesh for the layout); the
        /// index pins hold one slice per index.
        /// </summary>
        [Output("DistMeshVericesLeft")]
        public ISpread<float> FDistortionMeshLeft;

        [Output("MeshIndicesRight")]
        public ISpread<int> FMeshIndicesRight;
        [Output("DistMeshVericesRight")]
        public ISpread<float> FDistortionMeshRight;

        /// <summary>
        /// The raw StatusFlags of the sampled tracking state cast to int, rewritten on each
        /// Evaluate while a device exists.
        /// </summary>
        [Output("TrackingStatusFlags")]
        public ISpread<int> FTrackingStatusFlags;

        [Output("Camera Orientation")]
        public ISpread<Vector4D> FCameraOrientation;
        [Output("Camera Position")]
        public ISpread<Vector3D> FCameraPosition;

        [Output("Leveled Camera Orientation")]
        public ISpread<Vector4D> FLeveledCameraOrientation;
        [Output("Leveled Camera Position")]
        public ISpread<Vector3D> FLeveledCameraPosition;

        [Import]
        public ILogger FLogger;

        /// <summary>
        /// oculus holds the runtime wrapper and hmd the opened device. Disabling clears hmd, which
        /// stops all per-frame work, while oculus keeps the disposed wrapper until the next
        /// InitializeDevice replaces it.
        /// </summary>
        private Wrap oculus = null;
        private Hmd hmd = null;
        /// <summary>
        /// Set to false after the first Evaluate, so the RenderTargetSize value below is written
        /// only once.
        /// </summary>
        private bool firstframe = true;
        #endregion fields & pins

        //called when data for any output pin is requested
        public void Evaluate(int SpreadMax)
        {
            FOutput.SliceCount = 1;
            FOutput[0] = FOutput[0] + 1;
            if (firstframe)
            {
                // Until a device is initialized, RenderTargetSize carries 1 by 1 in slice 0.
                // InitializeDevice later replaces this with one slice holding the computed size.
                FRenderTargetSize.SliceCount = 2;
                FRenderTargetSize[0] = new Vector2D(1, 1);
                firstframe = false;
            }
            // Only a change is acted on. Enabled staying true does nothing, so InitializeDevice
            // runs once per switch to true.
            if (FEnabled.IsChanged)
            {
                if (FEnabled[0])
                {
                    InitializeDevice();
                }
                else if (oculus != null)
                {
                    // After disposal, hmd is set to null, which makes every later block in
                    // Evaluate skip until the node is enabled again.
                    oculus.Dispose();
                    FLogger.Log(LogType.Debug, "Oculus:  Disposed:" + oculus.Disposed);
                    hmd = null;
                }
            }


            // Caps are re-sent when one of the two pins changes, or when Enabled does, so a device
            // that InitializeDevice has just set to the defaults gets the pins' values.
            if (hmd != null && (FLowPersistence.IsChanged || FDynamicPrediction.IsChanged || FEnabled.IsChanged))
            {
                // The four branches map the two booleans to the matching flag combination. For
                // example, LowPersistence true and DynamicPrediction false sends
                // HmdCaps.LowPersistence alone.
                if (FLowPersistence[0] && FDynamicPrediction[0])
                {
                    hmd.SetEnabledCaps(OvrWrap.HmdCaps.LowPersistence | OvrWrap.HmdCaps.DynamicPrediction);
                    FLogger.Log(LogType.Debug,"Oculus:  LowPersistence | DynamicPrediction");
                }
                else if (FLowPersistence[0] && !FDynamicPrediction[0])
                {
                    hmd.SetEnabledCaps(OvrWrap.HmdCaps.LowPersistence);
                    FLogger.Log(LogType.Debug, "Oculus:  LowPersistence");
                }
                else if (!FLowPersistence[0] && FDynamicPrediction[0])
                {
                    hmd.SetEnabledCaps(OvrWrap.HmdCaps.DynamicPrediction);
                    FLogger.Log(LogType.Debug, "Oculus:  DynamicPrediction");
                }
                else
                {
                    hmd.SetEnabledCaps(OvrWrap.HmdCaps.None);
                    FLogger.Log(LogType.Debug, "Oculus:  None");
                }
            }
            if (hmd != null && (FEnablePositionalTracking.IsChanged || FEnabled.IsChanged))
            {
                // Orientation and magnetometer yaw correction are requested in both branches; the
                // pin only adds or removes Position. The second argument is None in both.
                if (FEnablePositionalTracking[0])
                {
                    hmd.ConfigureTracking(OvrWrap.TrackingCaps.Orientation | OvrWrap.TrackingCaps.MagYawCorrection | OvrWrap.TrackingCaps.Position, OvrWrap.TrackingCaps.None);
                    FLogger.Log(LogType.Debug, "Oculus:  Enable PositionalTracking");
                }
                else
                {
                    hmd.ConfigureTracking(OvrWrap.TrackingCaps.Orientation | OvrWrap.TrackingCaps.MagYawCorrection, OvrWrap.TrackingCaps.None);
                    FLogger.Log(LogType.Debug, "Oculus:  Disable PositionalTracking");
                }
            }
            if (hmd != null && FRecenterPose.IsChanged)
            {
                hmd.RecenterPose();
            }
            if (hmd != null)
            {

                // BeginFrameTiming is called on each Evaluate with 0. Its timing fields give the
                // absolute times that the switch below can sample tracking at.
                OvrWrap.FrameTiming ft = hmd.BeginFrameTiming(0);
                OvrWrap.TrackingState ts;

                // For example, a pin value of 2 asks for the tracking state predicted at
                // NextFrameSeconds.
                switch (FTrackingTimePoint[0])
                {
                    case 0:
                        ts = hmd.GetTrackingState(ft.ThisFrameSeconds);
                        break;
                    case 1:
                        ts = hmd.GetTrackingState(ft.TimewarpPointSeconds);
                        break;
                    case 2:
                        ts = hmd.GetTrackingState(ft.NextFrameSeconds);
                        break;
                    case 3:
                        ts = hmd.GetTrackingState(ft.ScanoutMidpointSeconds);
                        break;
                    default:
                        ts = hmd.GetTrackingState(ft.ThisFrameSeconds);
                        break;
                }
                FTrackingStatusFlags.SliceCount = 1;
                FTrackingStatusFlags[0] = (int)ts.StatusFlags;

                // ThePose holds the head orientation and position; the linear velocity is read
                // separately from HeadPose below.
                OVR.Posef p = ts.HeadPose.ThePose;

                FOrientation.SliceCount = 1;
                // Negating X and Y of the quaternion and Z of the position mirrors the pose along
                // the Z axis. The same conversion is used for the velocity and the camera poses
                // below, so change all of them together.
                FOrientation[0] = new Vector4D(-p.Orientation.X, -p.Orientation.Y, p.Orientation.Z, p.Orientation.W);

                FPosition.SliceCount = 1;
                FPosition[0] = new Vector3D(p.Position.X, p.Position.Y, -p.Position.Z);

                // Velocity is a vector in the same space as the position, so only its Z is
                // negated.
                FLinearVelocity.SliceCount = 1;
                FLinearVelocity[0] = new Vector3D(ts.HeadPose.LinearVelocity.X, ts.HeadPose.LinearVelocity.Y, -ts.HeadPose.LinearVelocity.Z);


                // p2 is reused, first for the tracking camera pose and then for the leveled camera
                // pose.
                OVR.Posef p2 = ts.CameraPose;

                FCameraOrientation.SliceCount = 1;
                FCameraOrientation[0] = new Vector4D(-p2.Orientation.X, -p2.Orientation.Y, p2.Orientation.Z, p2.Orientation.W);

                FCameraPosition.SliceCount = 1;
                FCameraPosition[0] = new Vector3D(p2.Position.X, p2.Position.Y, -p2.Position.Z);

                p2 = ts.LeveledCameraPose;

                FLeveledCameraOrientation.SliceCount = 1;
                FLeveledCameraOrientation[0] = new Vector4D(-p2.Orientation.X, -p2.Orientation.Y, p2.Orientation.Z, p2.Orientation.W);

                FLeveledCameraPosition.SliceCount = 1;
                FLeveledCameraPosition[0] = new Vector3D(p2.Position.X, p2.Position.Y, -p2.Position.Z);

            }


        }
        /// <summary>
        /// Widens the wrapper's float pair to a vvvv double vector, component by component.
        /// </summary>
        private Vector2D ToVector2D(OvrWrap.Vector2f vector)
        {
            return new Vector2D(vector.X, vector.Y);
        }

        /// <summary>
        /// Creates the runtime and device and fills all the static output pins; Evaluate calls it
        /// when Enabled turns true. When no device object results, it logs and returns early,
        /// leaving those pins and hmd as they were before.
        /// </summary>
        public void InitializeDevice()
        {
            FLogger.Log(LogType.Debug, "Oculus:  Starting Initialization");

            oculus = new Wrap();
            string workingDirectory = System.IO.Directory.GetCurrentDirectory();
            // Initialize runs with the current directory switched to this assembly's folder, so
            // any relative lookups it makes resolve there. The host's directory is restored
            // straight after.
            System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
            oculus.Initialize();
            System.IO.Directory.SetCurrentDirectory(workingDirectory);

            // A count above zero opens device 0. Zero or less creates a debug DK2 instead, so the
            // node still produces data without hardware.
            int detect = oculus.Hmd_Detect();
            if (detect > 0)
            {
                hmd = oculus.Hmd_Create(0);
            }
            else
            {
                hmd = oculus.Hmd_CreateDebug(OvrWrap.HmdType.DK2);
            }

            if (hmd == null)
            {
                FLogger.Log(LogType.Debug, "Oculus Rift not detected.", "Uh oh");
                return;
            }

            // An empty ProductName is only logged; initialization carries on with the device.
            if (hmd.ProductName == string.Empty)
            {
                FLogger.Log(LogType.Debug, "The HMD is not enabled.", "There's a tear in the Rift");
            }

            OvrWrap.Sizei backBufferSize = new OvrWrap.Sizei();
            backBufferSize.Width = hmd.Resolution.Width;
            backBufferSize.Height = hmd.Resolution.Height;

            OvrWrap.Sizei recommenedTex0Size = hmd.GetFovTextureSize(OvrWrap.EyeType.Left, hmd.DefaultEyeFov[0], 1);
            OvrWrap.Sizei recommenedTex1Size = hmd.GetFovTextureSize(OvrWrap.EyeType.Right, hmd.DefaultEyeFov[1], 1);
            // The render target puts both eyes side by side: width is the sum and height the
            // taller of the two. For example, 1182x1461 per eye gives 2364x1461.
            OvrWrap.Sizei rtSize = new OvrWrap.Sizei(recommenedTex0Size.Width + recommenedTex1Size.Width, Math.Max(recommenedTex0Size.Height, recommenedTex1Size.Height));

            OvrWrap.FovPort[] eyeFov = new OvrWrap.FovPort[] { hmd.DefaultEyeFov[0], hmd.DefaultEyeFov[1] };

            //Calculate rendering details
            OvrWrap.EyeRenderDesc[] eyeRenderDesc = new OvrWrap.EyeRenderDesc[2];

            eyeRenderDesc[0] = hmd.GetRenderDesc(OvrWrap.EyeType.Left, eyeFov[0]);
            eyeRenderDesc[1] = hmd.GetRenderDesc(OvrWrap.EyeType.Right, eyeFov[1]);

            FProjectionMatrices.SliceCount = 2;

            for (int eye = 0; eye < 2; eye++)
            {
                // The near plane of 0.1 and far plane of 100 are fixed here for both eyes; the
                // last argument is false for both.
                OvrWrap.Matrix4f p = oculus.Matrix4f_Projection(eyeRenderDesc[eye].Fov, 0.1f, 100.0f, false);
                // The wrapper's sixteen fields are copied in row order and the result is
                // transposed before output.
                FProjectionMatrices[eye] = new Matrix4x4(p.M11, p.M12, p.M13, p.M14, p.M21, p.M22, p.M23, p.M24, p.M31, p.M32, p.M33, p.M34, p.M41, p.M42, p.M43, p.M44).Transpose();
            }

            //Calculate the viewports for each eye in the framebuffer
            // We want to render the left eye into the left size of the texture, so it starts at the origin (0,0)
            // We want to render the right eye into the right side of the texture, so it starts at the center of the width (horizontally)

            OvrWrap.Recti[] eyeViewport = new OvrWrap.Recti[2];
            eyeViewport[0].Position = new OvrWrap.Vector2i(0, 0);
            eyeViewport[0].Size = new OvrWrap.Sizei(rtSize.Width / 2, rtSize.Height);
            // The right viewport starts at half the width rounded up, and both eyes are half the
            // width rounded down. For example, width 2365 gives a left viewport 1182 wide at 0 and
            // a right one 1182 wide at 1183, so the middle column belongs to neither.
            eyeViewport[1].Position = new OvrWrap.Vector2i((rtSize.Width + 1)/2, 0);
            eyeViewport[1].Size = eyeViewport[0].Size;

            OvrWrap.Vector2f[] scaleAndOffset = new OvrWrap.Vector2f[2];

            FRenderScaleAndOffset.SliceCount = 4;
            // Each call overwrites scaleAndOffset, so the left eye's pair must be copied to the
            // pin before the right eye's call.
            hmd.GetRenderScaleAndOffset(eyeFov[0], rtSize, eyeViewport[0], out scaleAndOffset);
            FRenderScaleAndOffset[0] = ToVector2D(scaleAndOffset[0]);
            FRenderScaleAndOffset[1] = ToVector2D(scaleAndOffset[1]);


            hmd.GetRenderScaleAndOffset(eyeFov[1], rtSize, eyeViewport[1], out scaleAndOffset);
            FRenderScaleAndOffset[2] = ToVector2D(scaleAndOffset[0]);
            FRenderScaleAndOffset[3] = ToVector2D(scaleAndOffset[1]);

            FBackBufferSize.SliceCount = 1;
            FBackBufferSize[0] = new Vector2D(backBufferSize.Width, backBufferSize.Height);
            FRecommenedTexSize.SliceCount = 2;
            FRecommenedTexSize[0] = new Vector2D(recommenedTex0Size.Width, recommenedTex0Size.Height);
            FRecommenedTexSize[1] = new Vector2D(recommenedTex1Size.Width, recommenedTex1Size.Height);
            // Replaces the two-slice value from the first Evaluate with one slice holding the real
            // size.
            FRenderTargetSize.SliceCount = 1;
            FRenderTargetSize[0] = new Vector2D(rtSize.Width, rtSize.Height);


            FEyeFov.SliceCount = 2;
            FEyeFov[0] = new Vector4D(eyeFov[0].LeftTan, eyeFov[0].RightTan, eyeFov[0].UpTan, eyeFov[0].DownTan);
            FEyeFov[1] = new Vector4D(eyeFov[1].LeftTan, eyeFov[1].RightTan, eyeFov[1].UpTan, eyeFov[1].DownTan);

            FPixelsPerTanAngleAtCenter.SliceCount = 2;
            FPixelsPerTanAngleAtCenter[0] = new Vector2D(eyeRenderDesc[0].PixelsPerTanAngleAtCenter.X, eyeRenderDesc[0].PixelsPerTanAngleAtCenter.Y);
            FPixelsPerTanAngleAtCenter[1] = new Vector2D(eyeRenderDesc[1].PixelsPerTanAngleAtCenter.X, eyeRenderDesc[1].PixelsPerTanAngleAtCenter.Y);

            FViewAdjust.SliceCount = 2;
            FViewAdjust[0] = new Vector3D(eyeRenderDesc[0].ViewAdjust.X, eyeRenderDesc[0].ViewAdjust.Y, eyeRenderDesc[0].ViewAdjust.Z);
            FViewAdjust[1] = new Vector3D(eyeRenderDesc[1].ViewAdjust.X, eyeRenderDesc[1].ViewAdjust.Y, eyeRenderDesc[1].ViewAdjust.Z);

            // These match the pins' default values. The pin handlers in Evaluate then send the
            // pins' own values, as Enabled has just changed.
            hmd.SetEnabledCaps(OvrWrap.HmdCaps.LowPersistence | OvrWrap.HmdCaps.DynamicPrediction);
            hmd.ConfigureTracking(OvrWrap.TrackingCaps.Orientation | OvrWrap.TrackingCaps.MagYawCorrection | OvrWrap.TrackingCaps.Position, OvrWrap.TrackingCaps.None);

            // The meshes are built last, after the caps and tracking have been set on the device.
            OutputDistortionMesh(FMeshIndicesLeft, FDistortionMeshLeft, OvrWrap.EyeType.Left, eyeFov[0]);
            OutputDistortionMesh(FMeshIndicesRight, FDistortionMeshRight, OvrWrap.EyeType.Right, eyeFov[1]);

            FLogger.Log(LogType.Debug, "Oculus:  Finished Initialization");
        }

        /// <summary>
        /// Fills one eye's index pin and flat vertex pin from CreateDistortionMesh with chromatic
        /// caps. It reads the hmd field, so it may only run after InitializeDevice has set it.
        /// </summary>
        void OutputDistortionMesh(ISpread<int> FMeshIndices, ISpread<float> FDistortionMesh, OvrWrap.EyeType eye, OvrWrap.FovPort eyeFov)
        {
            OvrWrap.DistortionVertex[] vertexData;
            ushort[] indexData;

            hmd.CreateDistortionMesh(eye, eyeFov, OvrWrap.DistortionCaps.Chromatic, out indexData, out vertexData);

            // Each ushort index becomes one int slice, so the pin holds exactly as many slices as
            // the mesh has indices.
            FMeshIndices.SliceCount = indexData.Length;
            for (int i = 0; i < indexData.Length; i++)
            {
                FMeshIndices[i] = indexData[i];
            }

            // Ten floats per vertex: screen position x and y, then the red, green and blue tangent
            // eye angles as x and y pairs, then the timewarp factor and the vignette factor.
            // Vertex i starts at i times ten, so vertex 3 fills slices 30 to 39.
            int vertexSpreadDimension = 10;
            FDistortionMesh.SliceCount = vertexData.Length * vertexSpreadDimension;
            for (int i = 0; i < vertexData.Length; i++)
            {
                FDistortionMesh[i * vertexSpreadDimension] = vertexData[i].ScreenPosNDC.X;
                FDistortionMesh[i * vertexSpreadDimension + 1] = vertexData[i].ScreenPosNDC.Y;
                FDistortionMesh[i * vertexSpreadDimension + 2] = vertexData[i].TanEyeAnglesR.X;
                FDistortionMesh[i * vertexSpreadDimension + 3] = vertexData[i].TanEyeAnglesR.Y;
                FDistortionMesh[i * vertexSpreadDimension + 4] = vertexData[i].TanEyeAnglesG.X;
                FDistortionMesh[i * vertexSpreadDimension + 5] = vertexData[i].TanEyeAnglesG.Y;
                FDistortionMesh[i * vertexSpreadDimension + 6] = vertexData[i].TanEyeAnglesB.X;
                FDistortionMesh[i * vertexSpreadDimension + 7] = vertexData[i].TanEyeAnglesB.Y;
                FDistortionMesh[i * vertexSpreadDimension + 8] = vertexData[i].TimeWarpFactor;
                FDistortionMesh[i * vertexSpreadDimension + 9] = vertexData[i].VignetteFactor;
            }
        }
    }
}
