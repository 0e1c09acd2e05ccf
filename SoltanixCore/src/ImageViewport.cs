/*
 * Letterboxes an image inside a preview host and maps host positions back to 0–1 image
 * coordinates; Fit builds the viewport that Normalize then reads.
 */
using System;
using System.Numerics;

namespace Soltanix.Core;

public readonly record struct ImageViewport(double Left, double Top, double Width, double Height)
{
    public static ImageViewport Fit(double hostWidth, double hostHeight, int imageWidth, int imageHeight)
    {
        if (!double.IsFinite(hostWidth+hostHeight)||hostWidth<=0||hostHeight<=0||imageWidth<=0||imageHeight<=0)throw new ArgumentException("미리보기 크기를 확인하세요.");
        // The tighter axis sets one uniform scale, keeping aspect ratio: host 800×600 with image
        // 1920×1080 gives scale 0.4167, size 800×450, top offset 75.
        var scale=Math.Min(hostWidth/imageWidth,hostHeight/imageHeight);double w=imageWidth*scale,h=imageHeight*scale;
        return new((hostWidth-w)/2,(hostHeight-h)/2,w,h);
    }
    public NormalizedPoint? Normalize(double x,double y,bool clamp=false)
    {
        if(!double.IsFinite(x+y)||Width<=0||Height<=0)return null;
        var u=(x-Left)/Width;var v=(y-Top)/Height;
        // Outside points yield null unless clamp is set, which snaps them to the nearest edge.
        if(!clamp&&(u<0||u>1||v<0||v>1))return null;
        return new(Math.Clamp(u,0,1),Math.Clamp(v,0,1));
    }
}
