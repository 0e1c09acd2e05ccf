/*
 * Summarizes timing samples: interpolated quantiles over pre-sorted values feed a per-session
 * statistics record and a fixed-width histogram of signed deltas. Both skip non-finite deltas.
 */
namespace Soltanix.Core;
public sealed record HistogramBin(double StartMs,double EndMs,int Count);
public static class Statistics {
 /// <summary>
 /// The input must already be sorted ascending; the result interpolates linearly between
 /// neighbours. For [1,3,7,9] at 0.5, pos 1.5 gives 3+(7-3)*0.5 = 5.
 /// </summary>
 public static double Quantile(IReadOnlyList<double> sorted,double probability){if(sorted.Count==0)throw new ArgumentException("표본이 없습니다.");if(probability<0||probability>1||!double.IsFinite(probability))throw new ArgumentOutOfRangeException(nameof(probability));double pos=(sorted.Count-1)*probability;int lower=(int)pos;return sorted[lower]+(sorted[Math.Min(lower+1,sorted.Count-1)]-sorted[lower])*(pos-lower);}
 /// <summary>
 /// Arguments are, in order: count, median, mean, median absolute deviation from the median,
 /// population standard deviation, 90th and 95th percentiles of |delta|, percent early, percent
 /// late (zeros count as neither), per-lane medians and medians per 30-second CrossingMs bucket.
 /// </summary>
 public static TimingStatistics Calculate(IEnumerable<TimingSample> samples){var xs=samples.Where(s=>double.IsFinite(s.DeltaMs)).ToArray();if(xs.Length==0)return new TimingStatistics(0,null,null,null,null,null,null,null,null,new Dictionary<int,double>(),new Dictionary<int,double>());var ys=xs.Select(s=>s.DeltaMs).Order().ToArray();double med=Quantile(ys,.5),mean=ys.Average();var abs=ys.Select(Math.Abs).Order().ToArray();return new TimingStatistics(xs.Length,med,mean,Quantile(ys.Select(v=>Math.Abs(v-med)).Order().ToArray(),.5),Math.Sqrt(ys.Sum(v=>Math.Pow(v-mean,2))/ys.Length),Quantile(abs,.9),Quantile(abs,.95),100.0*ys.Count(v=>v<0)/ys.Length,100.0*ys.Count(v=>v>0)/ys.Length,xs.GroupBy(s=>s.Lane).ToDictionary(g=>g.Key,g=>Quantile(g.Select(s=>s.DeltaMs).Order().ToArray(),.5)),xs.GroupBy(s=>(int)(s.CrossingMs/30000)).ToDictionary(g=>g.Key,g=>Quantile(g.Select(s=>s.DeltaMs).Order().ToArray(),.5)));}
 /// <summary>
 /// Bins start at -limit; the count is rounded up, so the last bin may extend past +limit.
 /// Out-of-range deltas are clamped into the end bins: with defaults, 40 bins of 5 ms, and 150
 /// lands in bin 39.
 /// </summary>
 public static IReadOnlyList<HistogramBin> Histogram(IEnumerable<TimingSample> samples,double limit=100,double width=5){if(!double.IsFinite(limit+width)||limit<=0||width<=0||2*limit/width>10000)throw new ArgumentOutOfRangeException(nameof(width));int[] bins=new int[(int)Math.Ceiling(2*limit/width)];foreach(var s in samples){if(!double.IsFinite(s.DeltaMs))continue;int i=Math.Clamp((int)Math.Floor((s.DeltaMs+limit)/width),0,bins.Length-1);bins[i]++;}return bins.Select((count,i)=>new HistogramBin(-limit+i*width,-limit+(i+1)*width,count)).ToArray();}
}
