using System.Collections.ObjectModel;
using System.Net.Http;
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Export;
using VelteRio.Licensing;
using VelteRio.Video;
using VelteRio.Recovery;
using VelteRio.Reports;

namespace VelteRio.UI.ViewModels;

/// <summary>
/// Состояние работающего приложения: лицензия, текущее дело, выбранный источник и
/// найденные записи.
///
/// Сессия живёт всё время работы программы, поэтому ровно здесь закрепляется
/// то, что иначе терялось бы с каждым переходом между страницами:
/// найденные записи, результаты анализа и выгрузки, протокол. Обзор записей,
/// выгрузка, аудит и чистый образ читают и пишут одно и то же.
/// </summary>
public sealed class AppSession : ObservableObject
{
    /// <summary>Создаёт сессию с общим лицензионным объектом и хранилищем дел.</summary>
    public AppSession(IUiServices ui, LicenseManager license, CaseStore cases, ILicenseService? licenseService = null)
    {
        Ui = ui;
        License = license;
        // Рабочий механизм по умолчанию. В тестах его заменяют фальшивкой — реальные
        // запросы к сайту там бы лишь ждали тайм-аута и никогда ничего не доказали.
        LicenseService = licenseService ?? new HttpsLicenseService(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, null);
        Cases = cases;
        // Без своего журнала страницы на первом шаге, когда дело ещё не открыто,
        // получали бы пустую ссылку.
        Log = new EvidenceLog();
    }

    /// <summary>Работа с окном: фоновая работа, сообщения. Интерфейс, чтобы
    /// тесты подменяли его, а не поднимали WPF.</summary>
    public IUiServices Ui { get; }

    /// <summary>Лицензионный объект — один на всю программу. Свой на каждое окно означал бы,
    /// что ввод кода в одном был бы невидим другому.</summary>
    public LicenseManager License { get; }

    /// <summary>The web checking mechanism.</summary>
    public ILicenseService LicenseService { get; }

    /// <summary>
    /// Re-checks the purchase code against the website, once per run. The interval in the
    /// licence file only moves the date on screen, so a purchase cancelled on the seller's
    /// site must be noticed here, not at the next anniversary.
    /// </summary>
    public async Task RevalidateLicenseAsync(CancellationToken ct = default)
    {
        if (!License.Status.IsLicensed || License.PurchaseCode is null) return;

        // Runs only for a licensed copy with a purchase code; an unlicensed session never contacts
        // the site.
        OnlineCheck check = await LicenseService.ValidateAsync(License.PurchaseCode, License.MachineId, ct);
        // Offline changes nothing: a key that was fine yesterday must not be locked out.
        if (check != OnlineCheck.Withdrawn) return;

        // Only an explicit Invalid answer removes the licence; any other result, such as no
        // connection, leaves it as it was.
        License.Remove();
        Log.Warn("Онлайн", "Код больше не действует — лицензия отозвана");
        // Dispatched because the recheck is asynchronous and may finish off the window thread.
        Ui.Dispatch(() => Ui.Inform("Лицензия отозвана",
            "Код покупки больше не действует на сайте продавца. Программа работает на "
            + "ограниченном числе восстановлений; для полного режима введите действующий код."));
    }

    /// <summary>Хранилище дел.</summary>
    public CaseStore Cases { get; }

    /// <summary>Настройки чтения (повторы, пропуск).</summary>
    public AppSettings Settings { get; } = new();

    /// <summary>
    /// Текущее дело. <c>null</c>, пока ни одно дело не открыто; <see cref="EnsureCase"/>
    /// открывает черновое дело при первой необходимости.
    /// </summary>
    public CaseInfo? Case
    {
        get;
        private set
        {
            // CaseTitle is derived from Case, so its change is raised alongside.
            Set(ref field, value);
            OnPropertyChanged(nameof(CaseTitle));
        }
    }

    /// <summary>Папка открытого дела.</summary>
    public string? CaseFolder { get; private set; }

    /// <summary>Журнал открытого дела; пока дела нет — пустой запасной.</summary>
    public EvidenceLog Log { get; private set; }

    /// <summary>Заголовок текущего дела.</summary>
    public string CaseTitle => Case is null
        ? "Новое дело"
        : $"Дело № {Case.CaseNumber}" + (Case.CustomerName.Length > 0 ? $" · {Case.CustomerName}" : "");

    /// <summary>
    /// Raised after the log objects have been replaced, so pages holding the old log
    /// can switch to the new one.
    /// </summary>
    public event Action? LogReplaced;

    /// <summary>
    /// Открывает дело. Старый протокол переносится в новый, чтобы не потерять запись,
    /// оставленную до открытия дела.
    /// </summary>
    public void UseCase(CaseInfo info, EvidenceLog log, string folder)
    {
        // Entries from the fallback log are copied into the case log with a prefix, so anything
        // recorded before a case existed ends up in the case folder.  Only that log is in use while
        // no case is open; another case's log stays in its own folder.
        if (Case is null) foreach (EvidenceEntry entry in Log.Entries) log.Write(entry.Level, entry.Category, $"[до открытия дела] {entry.Message}");
        Log = log;
        CaseFolder = folder;
        Case = info;
        // Raised only after Log, CaseFolder and Case are all set, so a handler that switches to
        // the new log sees the finished case.
        LogReplaced?.Invoke();
    }

    /// <summary>
    /// Открывает черновое дело, если этого ещё не сделали: протокол без дела
    /// не попал бы ни в одну папку.
    /// </summary>
    public void EnsureCase()
    {
        if (Case is not null) return;
        // The draft case records the current Windows user name as engineer and opens with its own
        // log and folder.
        var (info, openLog, folder) = Cases.Create(new CaseInfo { Engineer = Environment.UserName });
        UseCase(info, openLog, folder);
    }

    /// <summary>Доступ к диску только на чтение.</summary>
    public IReadOnlySource? Source
    {
        get;
        private set
        {
            Set(ref field, value);
            OnPropertyChanged(nameof(HasSource));
            OnPropertyChanged(nameof(SourceTitle));
        }
    }

    /// <summary>Модель диска. Отдельно от источника, потому что у образа и у раздела её нет.</summary>
    public DiskInfo? SourceDisk { get; private set; }

    /// <summary>Источник выбран, и можно идти дальше.</summary>
    public bool HasSource => Source is not null;

    /// <summary>Заголовок выбранного источника.</summary>
    public string SourceTitle => Source is null
        ? "Источник не выбран"
        : $"{Source.DisplayName} · {Units.Bytes(Source.Length)} · только для чтения";

    /// <summary>Карта плохих секторов текущего источника. Сбрасывается при выборе нового.</summary>
    public BadSectorMap BadSectors { get; private set; } = new();

    /// <summary>
    /// Принимает источник и его модель разом: модель добывает тот, кто умеет смотреть,
    /// что за источник ему достался.
    /// </summary>
    public void SetSource(IReadOnlySource source, DiskInfo? disk)
    {
        // The cached reader wraps the previous source and its bad-sector map; dropping it here
        // makes the next Reader access build one over the new source.
        _reader = null;
        IDisposable? previous = Source;
        Source = source;
        SourceDisk = disk;
        // Every result tied to the old source is cleared together: bad sectors, analysis, scan,
        // recordings and exports would otherwise describe a different disk.
        BadSectors = new BadSectorMap();
        Analysis = null;
        Scan = null;
        Recordings.Clear();
        Exports.Clear();
        // The old source is disposed only after every field that pointed at it has been replaced,
        // so nothing reads a closed handle between the two steps.
        previous?.Dispose();

        // Без этого, если источник выбран до открытия дела, дело шло бы без диска.
        EnsureCase();
        // Capacity is always overwritten from the new source, while model and serial are filled
        // only when the case fields are still empty.
        if (Case is not null && disk is not null)
        {
            // Номера диска, уже введённые оператором, сведениями самого диска не затираются.
            if (Case.DriveModel.Length == 0) Case.DriveModel = disk.Model;
            // A missing serial is stored as an empty string, so the next disk that reports one can
            // still fill it.
            if (Case.DriveSerial.Length == 0) Case.DriveSerial = disk.Serial ?? "";
            Case.CapacityBytes = disk.CapacityBytes;
            Cases.Save(Case);
        }
        else if (Case is not null)
        {
            // Образ и раздел не знают модели устройства: в дело идёт длина источника.
            Case.CapacityBytes = source.Length;
            // Without a disk the source length stands in for capacity; model and serial keep
            // whatever the case already holds.
            Cases.Save(Case);
        }
        Log.Info("Источник", disk is null
            ? $"{source.DisplayName}, {Units.Bytes(source.Length)}"
            : $"Диск {disk.Number}, {disk.Model}, серийный № {disk.Serial ?? "—"}, {disk.CapacityText}, {disk.Bus}");
    }

    /// <summary>
    /// Буферизованный снимок того, что выбрано. Создаётся один раз: анализ и сканирование
    /// тем самым перестали доставать разделы по одному сектору за обращение.
    /// </summary>
    public SourceReader Reader => _reader ??= new SourceReader(
        new SafeReader(Source ?? throw new InvalidOperationException("Источник не выбран."), ReadOptions(), BadSectors), 24);

    /// <summary>
    /// Created lazily on first Reader access with 24 passed to SourceReader; it throws if no source
    /// is chosen and is reset only by SetSource.
    /// </summary>
    private SourceReader? _reader;

    /// <summary>The preview's reader, closed when the preview moves on.</summary>
    private PreviewReader? _previewReader;

    /// <summary>A reader over the source for the preview; disposing it, or <see cref="ClosePreviewReader"/>, closes it.</summary>
    public PreviewReader OpenPreviewReader()
    {
        ClosePreviewReader();
        return _previewReader = new PreviewReader(Reader);
    }

    /// <summary>Closes the preview's reader, so a superseded preview reads no more of the source.</summary>
    public void ClosePreviewReader()
    {
        _previewReader?.Dispose();
        _previewReader = null;
    }

    /// <summary>A reader over the session's source that refuses to read once closed.</summary>
    public sealed class PreviewReader(IByteReader inner) : IByteReader, IDisposable
    {
        private bool _closed;
        public long Length => inner.Length;
        public int Read(long offset, Span<byte> buffer)
            => _closed ? throw new ObjectDisposedException(nameof(PreviewReader)) : inner.Read(offset, buffer);
        public void Dispose() => _closed = true;
    }

    /// <summary>Параметры чтения текущей сессии.</summary>
    public SafeReadOptions ReadOptions() => new()
    {
        RetryCount = Settings.RetryCount,
        SkipAfterConsecutiveBad = Settings.SkipAfterConsecutiveBad,
    };

    /// <summary>Результат анализа таблиц разделов. <c>null</c>, пока анализ не проведён на этом источнике.</summary>
    public DiskAnalysis? Analysis
    {
        get;
        set => Set(ref field, value);
    }

    /// <summary>Результат сканирования. <c>null</c>, пока сканирования не было.</summary>
    public ScanResult? Scan
    {
        get;
        set
        {
            // Assigning null also clears Recordings, so resetting the scan empties the shared list
            // too.
            Set(ref field, value);
            // Новое сканирование затирает старый список: поиск и обзор не должны
            // показывать разное «найдено».
            Recordings.Clear();
            // The list is refilled item by item instead of replaced, because pages bind to this
            // one collection instance.
            if (value is not null) foreach (var r in value.Recordings) Recordings.Add(r);
            ResultsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Найденные записи, общие для поиска и обзора с выгрузкой. Заполняются при
    /// сканировании, видны и после перехода с одной страницы на другую.
    /// </summary>
    public ObservableCollection<Recording> Recordings { get; } = [];

    /// <summary>
    /// Выгрузки записей. Живут в сессии, а не на странице:
    /// переход на обзор и обратно больше их не стирает.
    /// </summary>
    public List<(Recording Recording, ExportOutcome Outcome)> Exports { get; } = [];

    /// <summary>
    /// Результат чистого образа. Смотрят протокол действий и страница записей.
    /// </summary>
    public ImagingResult? Imaging { get; set; }

    /// <summary>
    /// Raised when the scan results or the export list change, so a page open
    /// together with others walking the same wizard can redraw itself.
    /// </summary>
    public event Action? ResultsChanged;

    /// <summary>Запись, открытая для просмотра.</summary>
    public Recording? PreviewRecording
    {
        get;
        set => Set(ref field, value);
    }

    /// <summary>Сколько записей сохранено в дело.</summary>
    public int SavedInCase => Exports.Count(e => e.Outcome.Status != RecordingStatus.Failed);

    /// <summary>
    /// Route to a wizard page by its tag. Pages stay stateless through this.
    /// </summary>
    public event Action<string>? NavigateRequested;

    public void Navigate(string page) => NavigateRequested?.Invoke(page);
}
