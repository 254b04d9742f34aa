/*
 * Public contract for displays that render image buffers into a region set by RenderPosition and
 * the four Render coordinates. IDisplayInternal separately exposes the native handle.
 */
using System;

namespace ic4
{
    public interface IDisplay
    {
        Boolean CanRender(ImageType imageType);
        void ThrowIfCannotRender(ImageType imageType);

        void DisplayBuffer(ImageBuffer buffer);

        DisplayStatistics Statistics { get; }
        DisplayRenderPosition RenderPosition { get; set; }
        Int32 RenderLeft { get; set; }
        Int32 RenderTop { get; set; }
        Int32 RenderWidth { get; set; }
        Int32 RenderHeight { get; set; }
    }

    public interface IDisplayInternal
    {
        IntPtr InternalHandle { get; }
    }
}
