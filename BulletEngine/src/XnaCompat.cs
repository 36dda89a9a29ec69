using System.Threading;
using Microsoft.Xna.Framework.Graphics;

namespace BulletEngine
{
    /// <summary>
    /// XNA members the engine calls that MonoGame and desktop .NET do not have.
    /// </summary>
    public static class XnaCompat
    {
        extension(GraphicsDevice device)
        {
            /// <summary>
            /// MonoGame keeps the stencil reference in the bound, unchangeable DepthStencilState,
            /// so setting it binds a copy of that state with the new reference.
            /// </summary>
            public int ReferenceStencil
            {
                get { return device.DepthStencilState.ReferenceStencil; }
                set
                {
                    DepthStencilState s = device.DepthStencilState;
                    device.DepthStencilState = new DepthStencilState
                    {
                        DepthBufferEnable = s.DepthBufferEnable,
                        DepthBufferWriteEnable = s.DepthBufferWriteEnable,
                        DepthBufferFunction = s.DepthBufferFunction,
                        StencilEnable = s.StencilEnable,
                        StencilFunction = s.StencilFunction,
                        StencilPass = s.StencilPass,
                        StencilFail = s.StencilFail,
                        StencilDepthBufferFail = s.StencilDepthBufferFail,
                        TwoSidedStencilMode = s.TwoSidedStencilMode,
                        CounterClockwiseStencilFunction = s.CounterClockwiseStencilFunction,
                        CounterClockwiseStencilPass = s.CounterClockwiseStencilPass,
                        CounterClockwiseStencilFail = s.CounterClockwiseStencilFail,
                        CounterClockwiseStencilDepthBufferFail = s.CounterClockwiseStencilDepthBufferFail,
                        StencilMask = s.StencilMask,
                        StencilWriteMask = s.StencilWriteMask,
                        ReferenceStencil = value,
                    };
                }
            }
        }

        /// <summary>
        /// Xbox 360 hardware-thread pinning. Desktop .NET has no per-thread affinity, so the
        /// operating system places the thread.
        /// </summary>
        public static void SetProcessorAffinity(this Thread thread, int[] hardwareThreads)
        {
        }
    }
}
