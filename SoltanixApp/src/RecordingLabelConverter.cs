/*
 * Turns an AutomaticRecordingInfo into display text for WPF bindings, chosen by the converter
 * parameter: "chart" looks up a label by recording id, "date" gives a short local timestamp, and
 * anything else gives a two-line summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using Soltanix.Core;

namespace Soltanix.App
{
    public sealed class RecordingLabelConverter : IValueConverter
    {
        /// <summary>
        /// Starts empty, so chart lookups return the fallback label until SetChartLabels supplies a
        /// dictionary.
        /// </summary>
        private IReadOnlyDictionary<string, string> chartLabels = new Dictionary<string, string>();

        public void SetChartLabels(IReadOnlyDictionary<string, string> labels)
        {
            chartLabels = labels;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any other type yields an empty string.
            if (value is not AutomaticRecordingInfo info) return "";
            if (parameter as string == "chart")
            {
                return chartLabels.GetValueOrDefault(info.Id, "곡 정보 미인식");
            }

            if (parameter as string == "date")
                return info.StartedAt.ToLocalTime().ToString("MM.dd  HH:mm");

            // Negative durations clamp to zero.
            var duration = TimeSpan.FromMilliseconds(Math.Max(0d, info.DurationMs));
            string state = info.Status switch { "Recording" => "기록 중", "Completed" => "저장 완료", "Interrupted" => "중단된 기록", "Failed" => "확인 필요", _ => "저장된 기록" };
            // Minutes are truncated total minutes, so 125000 ms shows as 2 minutes and 05 seconds.
            return $"{info.StartedAt.ToLocalTime():yyyy.MM.dd HH:mm} · {(int)duration.TotalMinutes}분 {duration.Seconds:00}초\n키 이벤트 {info.Inputs:N0}개 · {state}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
