using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Models;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas.Models;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>
/// 조직 추천 진행 단계.
/// </summary>
public abstract record OrgRecommendationStage
{
	/// <summary>아직 분석 실행 전 상태.</summary>
	public sealed record IdleStage() : OrgRecommendationStage;

	/// <summary>메일 헤더 그룹 체크.</summary>
	public sealed record HeaderAnalysisStage() : OrgRecommendationStage;

	/// <summary>후보 관계 생성 및 레이아웃 계산.</summary>
	public sealed record ClusteringStage() : OrgRecommendationStage;

	/// <summary>클러스터별 기관·기업명 판정.</summary>
	public sealed record NamingStage(int Current, int Total) : OrgRecommendationStage;

	/// <summary>
	/// Carries the message for display when a run fails.
	/// </summary>
	public sealed record ErrorStage(string Message) : OrgRecommendationStage;

	/// <summary>
	/// Stages without data are shared single instances, and record equality still compares by
	/// value, so a new IdleStage() equals Idle.
	/// </summary>
	public static readonly OrgRecommendationStage Idle = new IdleStage();
	public static readonly OrgRecommendationStage HeaderAnalysis = new HeaderAnalysisStage();
	public static readonly OrgRecommendationStage Clustering = new ClusteringStage();

	/// <summary>
	/// Naming and Error take per-call data, so they build a new record each time instead of reusing
	/// a static.
	/// </summary>
	public static OrgRecommendationStage Naming(int current, int total) => new NamingStage(current, total);
	public static OrgRecommendationStage Error(string message) => new ErrorStage(message);
}

/// <summary>이 조직과 계정 사이의 관계 흐름 집계.</summary>
public sealed record OrgRelationFlow(
	int TotalInbound,       // inbound 관계 수
	int TotalOutbound,      // outbound 관계 수
	int TotalThread,        // 스레드 관계 수
	int MemberCount)        // 묶인 기관·기업 수
{
	public int Total => TotalInbound + TotalOutbound;
	/// <summary>
	/// Total counts only inbound and outbound relations, so TotalThread and MemberCount never
	/// change either ratio.
	/// </summary>
	public double InboundRatio => Total > 0 ? (double)TotalInbound / Total : 0;
	public double OutboundRatio => Total > 0 ? (double)TotalOutbound / Total : 0;
}
