using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.Views.MainUI.ColorPicker;

/// <summary>
/// 채색 인스펙터의 색 선택기 상태기계.
/// - `Tier.BasicAndPresets`: 기본·프리셋 색 칸만 노출한다. 현재 색이 목록에 없으면
///   (사용자 색 포함) 이 칸에 그 색이 보이도록 목록 맨 앞에 끼워 넣는다.
/// - `Tier.Extended`: 색지도(OKLCh L×C) + 색상 레일 + HEX 입력이 열린다. 저장한 색과
///   최근 쓴 색이 이 칸 목록에 합쳐진다.
/// </summary>
public sealed partial class ColorPickerViewModel : ObservableObject
{
    public ObservableCollection<ColorSwatchItem> Swatches { get; } = [];

    /// <summary>
    /// 색지도를 명도 단계별로 나눈 띠의 수. 띠마다 무채색에서 그 명도의 최대 채도까지
    /// 이어지는 그라데이션을 칠한다.
    /// </summary>
    public const int MapBandCount = 48;

    /// <summary>
    /// 색지도 세로축이 덮는 OKLCh 명도 구간(0.20~0.95).
    /// </summary>
    private const double MapLightnessMin = 0.20;
    private const double MapLightnessSpan = 0.75;

    /// <summary>색조가 이 각도(도) 미만으로 바뀌면 띠를 다시 칠하지 않는다.</summary>
    private const double BandHueEpsilonDeg = 1.0;

    /// <summary>색상 레일에 깔린 그라데이션의 분할점 수. 원둘레를 36등분하고 양 끝을 모두 담는다.</summary>
    private const int HueStopCount = 37;

    /// <summary>색지도의 기준 색: 현재 색조에서 명도 0.65, 최대 채도.</summary>
    public string MapBaseHex => LanreraPalette.FromOklch(0.65, LanreraPalette.MaxChroma(0.65, HueT * 360d), HueT * 360d);
    private double _bandsHue = double.NaN;

    public ColorPickerViewModel(string? currentHex = null)
    {
        ExpandCommand = new RelayCommand(Expand, () => CanExpand);
        PickCommand = new RelayCommand<string?>(hex => Commit(hex));
        ApplyHexCommand = new RelayCommand(ApplyHex, () => HexIsValid);
        ToggleSaveCommand = new RelayCommand(ToggleSave);
        CancelCommand = new RelayCommand(() => Dismissed?.Invoke());

        // All bands are created once and later repainted in place; RebuildMapBands indexes them
        // directly and depends on exactly MapBandCount entries.
        for (int i = 0; i < MapBandCount; i++)
            MapBands.Add(new ColorBand(0xFF808080, 0xFF808080));

        // Input that does not parse as hex falls back to the first basic color, so the selection
        // is never empty.
        string hex = LanreraPalette.Canonical(currentHex) ?? LanreraPalette.Basic[0];
        _selectedHex = hex;
        _hexText = hex;
        // A color outside the presets opens the picker straight on the color map, since the basic
        // tier has no other way to show it.
        _tier = LanreraPalette.IsPreset(hex) ? LanreraPalette.Tier.BasicAndPresets : LanreraPalette.Tier.Extended;
        SyncFromHex(hex);
        RebuildMapBands(true);
        ReloadMemory();
        RebuildSwatches();
    }

    private void RebuildMapBands(bool force = false)
    {
        double hue = HueT * 360d;
        // The NaN check covers the first paint, before any hue has been painted; the constructor
        // also forces it.
        if (!force && !double.IsNaN(_bandsHue))
        {
            // Hue distance is measured around the circle, so 359° and 1° are 2° apart and the
            // bands are not repainted for that step.
            double d = Math.Abs(hue - _bandsHue);
            if (d > 180d) d = 360d - d;
            if (d < BandHueEpsilonDeg) return;
        }
        _bandsHue = hue;
        // 띠는 위에서부터 밝은 쪽(0.95)에서 어두운 쪽(0.20)으로 내려가고,
        // 왼쪽은 무채색, 오른쪽은 그 명도의 최대 채도다.
        for (int i = 0; i < MapBandCount; i++)
        {
            // Row 0 is the top of the map at lightness 0.95 and row 47 the bottom at 0.20; for
            // example row 24 gives 0.20 + 0.75 × (1 − 24/47) ≈ 0.567.
            double l = MapLightnessMin + MapLightnessSpan * (1 - (double)i / (MapBandCount - 1));
            MapBands[i].Set(
                ColorHex.FromHex(LanreraPalette.FromOklch(l, 0, hue)) ?? 0xFF808080,
                ColorHex.FromHex(LanreraPalette.FromOklch(l, LanreraPalette.MaxChroma(l, hue), hue)) ?? 0xFF808080);
        }
    }

    /// <summary>색지도 띠. 항목을 제자리에서 바꿔 칠해 컬렉션을 다시 만들지 않는다.</summary>
    public ObservableCollection<ColorBand> MapBands { get; } = [];

    /// <summary>상단 색상 레일 그라데이션의 분할점(ARGB). 한 번만 만든다.</summary>
    public IReadOnlyList<uint> HueStops { get; } = BuildHueStops();

    public ObservableCollection<string> RecentColors { get; } = [];
    public ObservableCollection<string> SavedColors { get; } = [];

    public event Action<string>? Picked;
    public event Action? Dismissed;

    /// <summary>등급이 바뀌면 칸 목록을 다시 만들고, 펼치기 가능 여부와 색지도 표시를 알린다.</summary>
    private LanreraPalette.Tier _tier;
    public LanreraPalette.Tier Tier
    {
        get => _tier;
        private set
        {
            // Swatches are rebuilt only when the tier actually changes, because SetProperty
            // returns false for an equal value.
            if (!SetProperty(ref _tier, value)) return;
            RebuildSwatches();
            OnPropertyChanged(nameof(CanExpand));
            OnPropertyChanged(nameof(ShowColorMap));
            ExpandCommand.NotifyCanExecuteChanged();
        }
    }
    public bool CanExpand => Tier != LanreraPalette.Tier.Extended;
    public bool ShowColorMap => Tier == LanreraPalette.Tier.Extended;
    public IRelayCommand ExpandCommand { get; }

    private void Expand()
    {
        // 1단에서는 2단(펼쳐진 라이브러리)으로, 그 다음은 3단(색지도)으로 펼친다.
        Tier = Tier == LanreraPalette.Tier.BasicAndPresets ? LanreraPalette.Tier.Library : LanreraPalette.Tier.Extended;
    }

    private void RebuildSwatches()
    {
        List<string> tier = [.. LanreraPalette.Of(Tier)];
        if (Tier == LanreraPalette.Tier.Extended)
        {
            // 색지도 등급에서는 저장한 색과 최근 쓴 색도 같은 칸 목록에 덧붙인다.
            foreach (string hex in SavedColors.Concat(RecentColors))
                if (!tier.Contains(hex, StringComparer.Ordinal)) tier.Add(hex);
        }
        // The current color is inserted first when no tier list holds it, so the selected swatch
        // is always visible in the list.
        if (!tier.Contains(SelectedHex, StringComparer.Ordinal)) tier.Insert(0, SelectedHex);
        Swatches.Clear();
        foreach (string hex in tier)
            Swatches.Add(new ColorSwatchItem(hex, LanreraPalette.NameKeyOf(hex)) { IsSelected = hex == SelectedHex });
    }

    // ── 색지도 ─────────────────────────────────────────────

    /// <summary>색지도에서 고른 위치(0~1).</summary>
    [ObservableProperty] private double _mapX; // 0=비채도 → 1=가득
    [ObservableProperty] private double _mapY; // 0=어두움 → 1=밝음

    /// <summary>색조 각도 / 360.</summary>
    [ObservableProperty] private double _hueT;

    private static IReadOnlyList<uint> BuildHueStops()
    {
        uint[] stops = new uint[HueStopCount];
        for (int i = 0; i < HueStopCount; i++)
        {
            // The stops fall 10° apart, from 0° to 360° inclusive, so the first and last stop are
            // the same hue and the rail closes seamlessly.
            double h = i * 360d / 36d;
            stops[i] = ColorHex.FromHex(LanreraPalette.FromOklch(0.65, LanreraPalette.MaxChroma(0.65, h), h)) ?? 0xFF808080;
        }
        return stops;
    }

    /// <summary>색지도에서 위치를 골라 그 색을 선택한다.</summary>
    public void PickOnMap(double x, double y)
    {
        MapX = Math.Clamp(x, 0, 1);
        MapY = Math.Clamp(y, 0, 1);
        UpdateFromMap();
    }

    public void PickOnHueRail(double t)
    {
        HueT = Math.Clamp(t, 0, 1);
        OnPropertyChanged(nameof(MapBaseHex));
        RebuildMapBands(false);
        UpdateFromMap();
    }

    private void UpdateFromMap()
    {
        double h = HueT * 360;
        // MapY runs from 0 at the bottom to 1 at the top, so MapY 0.5 gives lightness 0.20 + 0.5 ×
        // 0.75 = 0.575, matching the band order painted above.
        double l = MapLightnessMin + MapY * MapLightnessSpan;
        // Chroma is a fraction of the largest chroma at this lightness and hue, so any map
        // position stays a color that can be shown.
        double c = LanreraPalette.MaxChroma(l, h) * MapX;
        SetSelected(LanreraPalette.FromOklch(l, c, h), fromMap: true);
    }

    /// <summary>
    /// 지금 색을 OKLCh로 풀어 색지도 위치와 색조에 옮긴다. 그 명도·색조의 최대 채도가 0이면
    /// 가로 위치는 0으로 둔다.
    /// </summary>
    private void SyncFromHex(string hex)
    {
        (double l, double c, double hueDeg) = LanreraPalette.ToOklch(hex);
        HueT = hueDeg / 360;
        MapY = Math.Clamp((l - MapLightnessMin) / MapLightnessSpan, 0, 1);
        double maxC = LanreraPalette.MaxChroma(l, hueDeg);
        // Near black, white or the rail's hue edges the maximum chroma can be zero, so the 1e-6
        // guard avoids dividing by it and puts the map X at 0.
        MapX = maxC > 1e-6 ? Math.Clamp(c / maxC, 0, 1) : 0;
        OnPropertyChanged(nameof(MapBaseHex));
        RebuildMapBands(false);
    }

    private string _selectedHex;
    public string SelectedHex
    {
        get => _selectedHex;
        private set
        {
            if (!SetProperty(ref _selectedHex, value)) return;
            OnPropertyChanged(nameof(SelectedArgb));
            OnPropertyChanged(nameof(SelectedNameKey));
            OnPropertyChanged(nameof(IsSelectedSaved));
            // The selection flags are updated on the existing swatches without rebuilding the
            // list, so the grid is not recreated on every map drag.
            foreach (ColorSwatchItem item in Swatches)
                item.IsSelected = item.Hex == value;
        }
    }

    public uint SelectedArgb => ColorHex.FromHex(SelectedHex) ?? 0xFF808080;
    public string SelectedNameKey => LanreraPalette.NameKeyOf(SelectedHex);

    private void SetSelected(string? hex, bool fromMap)
    {
        string? canonical = LanreraPalette.Canonical(hex);
        if (canonical is null) return;
        SelectedHex = canonical;
        HexText = canonical;
        // A pick on the map already holds the map position; syncing back from the rounded hex
        // would move the marker and the hue away from where the user clicked.
        if (!fromMap) SyncFromHex(canonical);
    }

    // ── HEX 입력 ───────────────────────────────────────────

    [ObservableProperty]
    private string _hexText;
    public bool HexIsValid => LanreraPalette.Canonical(HexText) is not null;

    partial void OnHexTextChanged(string value)
    {
        OnPropertyChanged(nameof(HexIsValid));
        ApplyHexCommand.NotifyCanExecuteChanged();
    }

    public IRelayCommand ApplyHexCommand { get; }

    private void ApplyHex()
    {
        if (LanreraPalette.Canonical(HexText) is { } hex) SetSelected(hex, fromMap: false);
    }

    public void ApplyEyedropper(uint argb)
    {
        // 스포이트로 찍은 색은 알파를 버리고 RGB만 쓴다.
        string hex = $"#{(argb >> 16) & 0xFF:X2}{(argb >> 8) & 0xFF:X2}{argb & 0xFF:X2}";
        SetSelected(hex, fromMap: false);
    }

    // ── 저장 / 기억 ────────────────────────────────────────

    public bool IsSelectedSaved => SavedColors.Any(h => string.Equals(h, SelectedHex, StringComparison.Ordinal));
    public IRelayCommand ToggleSaveCommand { get; }

    private void ToggleSave()
    {
        // The logged state is the one expected after the toggle, read before the store changes.
        Log.Information("[색 선택] 저장 색 토글 hex={Hex} → saved={Saved}", SelectedHex, !IsSelectedSaved);
        LanreraColorStore.Shared.ToggleSavedColor(SelectedHex);
        // The local lists are reloaded before IsSelectedSaved is raised, because that property
        // reads SavedColors.
        ReloadMemory();
        OnPropertyChanged(nameof(IsSelectedSaved));
        RebuildSwatches();
    }

    /// <summary>공용 색 저장소에서 최근 쓴 색과 저장한 색을 다시 읽어 온다.</summary>
    private void ReloadMemory()
    {
        RecentColors.Clear();
        foreach (string h in LanreraColorStore.Shared.RecentColors) RecentColors.Add(h);
        SavedColors.Clear();
        foreach (string h in LanreraColorStore.Shared.SavedColors) SavedColors.Add(h);
    }

    // ── 받기 / 취소 ─────────────────────────────────────────

    public IRelayCommand<string?> PickCommand { get; }
    public IRelayCommand CancelCommand { get; }

    public void Commit(string? hex = null)
    {
        // An unparsable or absent argument commits the current selection instead.
        string finalHex = LanreraPalette.Canonical(hex) ?? SelectedHex;
        SetSelected(finalHex, fromMap: false);
        // The color is recorded as recent before the listeners are told, so the store already
        // holds it when Picked runs.
        LanreraColorStore.Shared.RememberRecentColor(finalHex);
        Log.Debug("[색 선택] 확정 hex={Hex} tier={Tier} 받는쪽={Has}", finalHex, Tier, Picked is not null);
        Picked?.Invoke(finalHex);
    }
}

/// <summary>색지도의 띠 하나. 왼쪽 색에서 오른쪽 색으로 이어지는 그라데이션.</summary>
public sealed partial class ColorBand : ObservableObject
{
    public ColorBand(uint left, uint right)
    {
        _leftArgb = left;
        _rightArgb = right;
    }

    public void Set(uint left, uint right)
    {
        LeftArgb = left;
        RightArgb = right;
    }

    [ObservableProperty] private uint _leftArgb;
    [ObservableProperty] private uint _rightArgb;
}

/// <summary>
/// 색 칸 하나: HEX, 이름 키, ARGB 값과 선택 상태.
/// </summary>
public sealed partial class ColorSwatchItem : ObservableObject
{
    public string Hex { get; }
    public string NameKey { get; }
    public uint Argb { get; }

    public ColorSwatchItem(string hex, string nameKey)
    {
        Hex = hex;
        NameKey = nameKey;
        Argb = ColorHex.FromHex(hex) ?? 0xFF808080;
    }

    [ObservableProperty] private bool _isSelected;
}
