using System;
using System.Collections.ObjectModel;
using System.Linq;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.EmailControl;

/// <summary>
/// 내 명함 저장소 — macOS 의 `Services/Compose/BusinessCardStore.swift` 와 1:1.
/// JSON 으로 계정 폴더에 저장.
/// </summary>
public sealed class BusinessCardStore
{
    /// <summary>
    /// The single process-wide instance binds to the current account folder and follows account
    /// switches; tests use the internal path constructor instead.
    /// </summary>
    public static readonly BusinessCardStore Shared = new();

    public ObservableCollection<BusinessCard> Cards { get; } = new();

    public Guid? SelectedCardID
    {
        get => _selectedCardID;
        set
        {
            _selectedCardID = value;
            // Every assignment, including null, rewrites the meta file at once, so selection
            // survives a restart without an explicit save.
            SaveSelectedCardID();
        }
    }
    private Guid? _selectedCardID;

    public Guid? DefaultCardID
    {
        get => _defaultCardID;
        private set
        {
            _defaultCardID = value;
            SaveDefaultCardID();
        }
    }
    private Guid? _defaultCardID;

    /// <summary>
    /// Resolves the id against the current list, so an id whose card was removed or not yet loaded
    /// yields null rather than a stale card.
    /// </summary>
    public BusinessCard? SelectedCard
    {
        get
        {
            if (SelectedCardID is not { } id) return null;
            return Cards.FirstOrDefault(c => c.Id == id);
        }
    }

    public BusinessCard? DefaultCard
    {
        get
        {
            if (DefaultCardID is not { } id) return null;
            return Cards.FirstOrDefault(c => c.Id == id);
        }
    }

    private const string CardsFileName = "business-cards.json";
    private const string MetaFileName = "business-cards-meta.json";

    // [명함-계정격리]
    // ─────────────────────────────────────────────────────────────────────────────
    //   명함은 보내는 사람 정보다. 예전에는 Documents 루트의 하나짜리 파일이어서,
    //   메일 계정을 바꿔도 같은 명함이 따라왔고 — 그대로 보내면 회사 명함을
    //   개인 계정에서 보내는 일이 생긴다. 이제는 계정 폴더 밑으로 간다.
    // ─────────────────────────────────────────────────────────────────────────────
    //   메일·연락처·읽지 않은 메일 목록들은 이미 계정별이었는데 명함만 뒤에
    //   남았다. 기준(계정 폴더 밑)을 따로 적지 않아서 눈에 띄지 않았다.
    //   경로는 생성할 때 한 번만 잡지 않고 기록할 때마다 다시 묻는다 —
    //   계정 전환 사이에 들어온 기록이 옛 계정 파일로 가면 안 되기 때문이다.
    private string _boundCards = string.Empty;
    private string _boundMeta  = string.Empty;
    private readonly GuardedJsonFile<System.Collections.Generic.List<BusinessCard>> _cardsFile;
    private readonly GuardedJsonFile<Meta> _metaFile;

    private BusinessCardStore()
    {
        // Paths must be bound before the file wrappers are built, because their path delegates
        // read these fields on every load and save.
        BindToAccount();

        _cardsFile = new(() => _boundCards, "[명함]", null, null);

        _metaFile = new(() => _boundMeta, "[명함]", null, null);

        LoadCards();
        LoadMeta();

        // Reloading on switch keeps the store from saving one account's cards into the next
        // account's folder.
        AccountDataFolder.Subscribe(this, s => s.ReloadForAccount());
    }

    /// 파일 경로를 계정 폴더 밑으로 맞춘다. 계정이 아직 정해지지 않았으면
    /// 예전 자리(Documents 루트)를 가리키고, 그 아래의 기록은 읽지 않는다.
    private void BindToAccount()
    {
        _boundCards = AccountDataFolder.PathFor(CardsFileName);
        _boundMeta  = AccountDataFolder.PathFor(MetaFileName);
    }

    /// 계정이 바뀔 때만 호출된다(AccountDataFolder 가 보장).
    ///
    /// [명천사-125] 원래는 계정으로 바인딩만 하고 명함을 다시 읽지 않았다 — 그래서
    /// 명함을 건드리는 화면이 마지막으로 저장한 명함을 다음 계정에 넘기고
    /// (`_cardsFile.Save`, 무클로저 오버로드는 '가장 최근 읽은 값'을 쓴다), 경로는
    /// 이미 계정 폴더를 가리키므로 남의 계정 파일로 들어갔다.
    private void ReloadForAccount() => UiThread.RunOrPost(() =>
    {
        // Rebinding comes first so the following loads read from the new account's files.
        BindToAccount();
        Cards.Clear();
        // Backing fields are reset directly so the reset does not write a meta file with nulls for
        // the new account.
        _selectedCardID = null;
        _defaultCardID = null;
        // Cards load before meta because LoadMeta only accepts ids that exist in the freshly
        // loaded list.
        LoadCards();
        LoadMeta();
    });

    /// 경로를 바깥에서 정해 주는 생성자 — 계정 폴더 바인딩과 계정 전환 구독 없이 쓴다.
    internal BusinessCardStore(Func<string> cardsPath, Func<string> metaPath)
    {
        _cardsFile = new(cardsPath, "[명함]", null, null);
        _metaFile = new(metaPath, "[명함]", null, null);
        LoadCards();
        LoadMeta();
    }

    // ── CRUD ──
    // 저장은 전체 목록을 갈아 쓴다. 그래서 명천사-115 처럼
    // 손상된 채 읽히면 목록이 통째로 Cards.Clear 되고, 그 상태로 차오는 첫 명함 저장이
    // "사라진 카드를 빼고" 덮어쓴다.
    public void Save(BusinessCard card)
    {
        var idx = -1;
        for (int i = 0; i < Cards.Count; i++)
            if (Cards[i].Id == card.Id) { idx = i; break; }
        // Replacing in place keeps the card's position and sends a replace notification to bound
        // views instead of remove plus add.
        if (idx >= 0) Cards[idx] = card;
        else Cards.Add(card);
        var persisted = PersistCards();
        Serilog.Log.Information(
            "[명함] 저장 card={Card} op={Op} type={Type} total={Total} → persisted={Persisted}",
            ActionLog.Id(card.Id), idx >= 0 ? "update" : "add", card.Type, Cards.Count, persisted);
    }

    public void Delete(BusinessCard card)
    {
        var removed = 0;
        // Walks backwards so RemoveAt does not shift unvisited items, and removes every copy if
        // the same id appears twice.
        for (int i = Cards.Count - 1; i >= 0; i--)
            if (Cards[i].Id == card.Id) { Cards.RemoveAt(i); removed++; }
        var wasSelected = SelectedCardID == card.Id;
        var wasDefault = DefaultCardID == card.Id;
        if (wasSelected) SelectedCardID = null;
        if (wasDefault) DefaultCardID = null;
        var persisted = PersistCards();
        Serilog.Log.Information(
            "[명함] 삭제 card={Card} removed={Removed} 선택이었음={Selected} 기본이었음={Default} total={Total} → persisted={Persisted}",
            ActionLog.Id(card.Id), removed, wasSelected, wasDefault, Cards.Count, persisted);
    }

    public void Select(BusinessCard? card) => SelectedCardID = card?.Id;

    /// 기본 명함 지정. 다음 실행에 자동으로 선택된다.
    public void SetAsDefault(BusinessCard card)
    {
        Serilog.Log.Information(
            "[명함] 기본 지정 card={Card} (이전 {Prev})", ActionLog.Id(card.Id),
            _defaultCardID is { } prev ? ActionLog.Id(prev) : "-");
        DefaultCardID = card.Id;
    }

    public void ClearDefault()
    {
        Serilog.Log.Information("[명함] 기본 해제 (이전 {Prev})",
            _defaultCardID is { } prev ? ActionLog.Id(prev) : "-");
        DefaultCardID = null;
    }

    public bool IsDefault(BusinessCard card) => DefaultCardID == card.Id;

    /// 앱 시작 시 — 선택된 명함이 없으면 기본 명함으로 초기화.
    public void ApplyDefaultIfNeeded()
    {
        // A selection that already exists, even one chosen this session, is never overwritten by
        // the default.
        if (SelectedCardID == null && DefaultCardID is { } id)
            SelectedCardID = id;
    }

    // ── 영속화 ──
    private void LoadCards()
    {
        var loaded = _cardsFile.Load();
        // A null load leaves the current list untouched; an empty list on disk still clears it.
        if (loaded == null) return;
        Cards.Clear();
        foreach (var c in loaded) Cards.Add(c);
    }

    /// 디스크에 쓴 결과를 돌려준다. false 면 이번 변경은 다음 실행에 돌아오지 않는다.
    /// 1.9.5 전에는 예외를 삼켜 카드가 저장됐다고 보이지만 재시작하면 사라졌다.
    private bool PersistCards()
    {
        // The merge callback receives cards found on disk and adds back those missing from memory,
        // so a save does not drop cards that were absent from the last load.
        try { return _cardsFile.Save(() => Cards.ToList(), MergeRecoveredCards); }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[명함] business-cards.json 저장 실패 code={Code} total={Total} — 다음 실행에 변경이 사라진다",
                ActionLog.Code(ex), Cards.Count);
            return false;
        }
    }

    private void MergeRecoveredCards(System.Collections.Generic.List<BusinessCard> disk)
    {
        var present = new System.Collections.Generic.HashSet<Guid>(Cards.Select(c => c.Id));
        foreach (var d in disk)
            if (present.Add(d.Id)) Cards.Add(d);
    }

    /// 선택 · 기본 지정을 따로 둔 단일 JSON 파일.
    /// Cards 가 Id 로 엮는 별도 파일이라 한 타입으로 묶지는 않았다 — 형식은 record.
    private sealed record Meta(Guid? Selected, Guid? Default);

    private void LoadMeta()
    {
        var meta = _metaFile.Load();
        if (meta == null) return;
        // Ids pointing at cards that no longer exist are dropped, leaving selection or default
        // null instead of dangling.
        if (meta.Selected is { } s && Cards.Any(c => c.Id == s)) _selectedCardID = s;
        if (meta.Default is { } d && Cards.Any(c => c.Id == d)) _defaultCardID = d;
    }

    private void SaveSelectedCardID() => PersistMeta();
    private void SaveDefaultCardID()  => PersistMeta();

    private void PersistMeta()
    {
        // Failure here only logs a warning; the in-memory selection stays set for this session.
        try { _metaFile.Save(() => new Meta(_selectedCardID, _defaultCardID), null); }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[명함] business-cards-meta.json 저장 실패 code={Code} — 선택 · 기본 지정이 다음 실행에 사라진다", ActionLog.Code(ex));
        }
    }

}
