/*
 * Holds the normalized regions of the mean-ms and input-count numbers together with the pixel size
 * of the screen they refer to.
 */
namespace Soltanix.Core;
public sealed record TimingDisplayRegions(NormalizedRect Mean,NormalizedRect Count,int Width,int Height){
 /// <summary>
 /// Each region must fit the unit square with 1e-6 slack, be at least 0.005 and at most 0.35 wide
 /// and 0.15 tall; regions that only touch edges pass the overlap test.
 /// </summary>
 public void Validate(){foreach(var r in new[]{Mean,Count}) if(!double.IsFinite(r.X+r.Y+r.Width+r.Height)||r.X<0||r.Y<0||r.Width<.005||r.Height<.005||r.X+r.Width>1.000001||r.Y+r.Height>1.000001||r.Width>.35||r.Height>.15)throw new ArgumentException("평균 ms와 입력 횟수의 숫자 부분을 각각 작게 지정하세요."); if(Width<=0||Height<=0)throw new ArgumentException("타이밍 인식 화면 크기를 확인하세요."); if(Math.Min(Mean.X+Mean.Width,Count.X+Count.Width)>Math.Max(Mean.X,Count.X)&&Math.Min(Mean.Y+Mean.Height,Count.Y+Count.Height)>Math.Max(Mean.Y,Count.Y))throw new ArgumentException("평균 ms와 입력 횟수 영역은 겹치면 안 됩니다.");}
}
