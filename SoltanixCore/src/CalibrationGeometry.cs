/*
 * Rebuilds measurement settings from user picks in normalized coordinates: a dragged rectangle
 * sets the gear area and a click sets the judgment line. Both return a copy with calibration
 * confirmation and timing alignment cleared, passed through Validate.
 */
using System;

namespace Soltanix.Core;

public static class CalibrationGeometry
{
    public static MeasurementSettings SelectGear(MeasurementSettings settings,NormalizedPoint start,NormalizedPoint end)
    {
        // Corners may be dragged in any direction; min/max ordering keeps width and height
        // nonnegative, e.g. start (0.8,0.2), end (0.3,0.6) gives left 0.3, top 0.2, size 0.5×0.4.
        var left=Math.Min(start.X,end.X);var top=Math.Min(start.Y,end.Y);var gear=new NormalizedRect(left,top,Math.Max(start.X,end.X)-left,Math.Max(start.Y,end.Y)-top);
        // The old line survives only if strictly inside the new rectangle; otherwise it goes to
        // 93% of the height, e.g. top 0.2, height 0.4 gives 0.572.
        var y=settings.JudgmentY>top&&settings.JudgmentY<top+gear.Height?settings.JudgmentY:top+gear.Height*.93;
        var updated=settings with{Gear=gear,JudgmentY=y,CalibrationConfirmed=false,TimingAlignment=null};updated.Validate();return updated;
    }
    public static MeasurementSettings SelectLine(MeasurementSettings settings,NormalizedPoint point)
    {
        // Only X is checked against the gear; Y is taken as clicked.
        if(!double.IsFinite(point.X)||point.X<settings.Gear.X||point.X>settings.Gear.X+settings.Gear.Width)throw new ArgumentException("레인 영역 안의 판정선을 클릭하세요.");
        var updated=settings with{JudgmentY=point.Y,CalibrationConfirmed=false,TimingAlignment=null};updated.Validate();return updated;
    }
}
