namespace Lanrera.Windows.EmailLogic;

/// <summary>가림표·마커 흔적이 발견된 위치(subject/body/recipient)와 종류(marker/placeholder).</summary>
public readonly record struct HiddenInfoHit(string Field, string Kind);
