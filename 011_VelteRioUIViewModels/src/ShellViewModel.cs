/*
 * Builds the application's page view models and switches the visible page by key. The constructor
 * creates each child view model once over the shared session. Navigate maps a key to one of those
 * view models, wrapping Recover and Reports in a titled frame, then publishes CurrentKey and
 * Current. Keys with the prefixes scan., RECOVER_IDS: or RECOVER: first set the scan mode, the
 * wizard step or the row selection on the shared Results rows, and then show the Wizard or Recover
 * page. Session and license events re-raise change notifications for the title and banner
 * properties.
 */
using VelteRio.Core;
using VelteRio.Recovery;
using VelteRio.Reports;
using VelteRio.Dvr;
using VelteRio.Export;
using VelteRio.Licensing;
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace VelteRio.UI.ViewModels;

public sealed class ShellViewModel : ObservableObject
{
    public AppSession Session { get; }
    public DashboardViewModel Dashboard { get; }
    public WizardViewModel Wizard { get; }
    public ScanViewModel Scan { get; }
    public ResultsViewModel Results { get; }
    public TimelineViewModel Timeline { get; }
    public PreviewViewModel Preview { get; }
    public RecoverViewModel Recover { get; }
    public ImagingViewModel Imaging { get; }
    public CasesViewModel Cases { get; }
    public ReportsViewModel Reports { get; }
    public EvidenceViewModel Evidence { get; }
    public LicenseViewModel License { get; }
    public SettingsViewModel Settings { get; }

    /// <summary>
    /// Navigate matches Key, so the "Wizard" entry is titled Investigate. No entry has the key
    /// Recover; that page is reached through RECOVER keys or a raw key string.
    /// </summary>
    public IReadOnlyList<NavItem> Nav { get; } = new[]
    {
        new NavItem("Dashboard","Dashboard","◉"),new NavItem("Wizard","Investigate","✦"),new NavItem("Results","Results","▦"),
        new NavItem("Timeline","Timeline","─"),new NavItem("Preview","Preview","▶"),new NavItem("Imaging","Imaging","◫"),
        new NavItem("Cases","Cases","≣"),new NavItem("Reports","Reports","✎"),new NavItem("Evidence","Evidence","🔒"),
        new NavItem("License","License","◇"),new NavItem("Settings","Settings","⚙")
    };

    private object _current;
    /// <summary>
    /// Starts as Dashboard through a direct field write in the constructor, so no change
    /// notification is raised then.
    /// </summary>
    public object Current { get => _current; private set => Set(ref _current, value); }

    private string _currentKey = "Dashboard";
    public string CurrentKey { get => _currentKey; private set => Set(ref _currentKey, value); }

    public RelayCommand NavigateCommand { get; }
    public ShellViewModel(AppSession s)
    {
        Session = s; Dashboard = new DashboardViewModel(s, null, null, null); Scan = new ScanViewModel(s);
        Results = new ResultsViewModel(s); Timeline = new TimelineViewModel(s); Preview = new PreviewViewModel(s);
        Recover = new RecoverViewModel(s,Results); Imaging = new ImagingViewModel(s); Cases = new CasesViewModel(s);
        Reports = new ReportsViewModel(s); Evidence = new EvidenceViewModel(s); License = new LicenseViewModel(s);
        Settings = new SettingsViewModel(s);
        // Constructed last because it takes the other page view models, which must already exist;
        // Recover likewise takes Results.
        Wizard = new WizardViewModel(s,Dashboard,Scan,Results,Preview,Recover,Reports);
        // Accepts a NavItem from Nav or a raw key string; any other parameter does nothing.
        NavigateCommand = new RelayCommand(p=>{ if(p is NavItem n) Navigate(n.Key); else if(p is string k) Navigate(k); }, null);
        // Requests from the session go through Session.Ui.Dispatch rather than calling Navigate
        // directly.
        s.NavigateRequested += key=>s.Ui.Dispatch(()=>Navigate(key));
        // A change to either session title raises notifications for both shell title properties.
        s.PropertyChanged += (_,e)=>{ if(e.PropertyName is nameof(AppSession.CaseTitle) or nameof(AppSession.SourceTitle)){OnPropertyChanged(nameof(CaseTitle));OnPropertyChanged(nameof(SourceTitle));} };
        s.License.Changed += _=>{OnPropertyChanged(nameof(ShowLicenseBanner));OnPropertyChanged(nameof(LicenseBanner));};
        _current = Dashboard;
    }
    public string CaseTitle => Session.CaseTitle;
    public string SourceTitle => Session.SourceTitle;
    /// <summary>
    /// This is evaluated again whenever License.Changed fires.
    /// </summary>
    public bool ShowLicenseBanner => !Session.License.Status.IsLicensed;
    public string BuyUrl => "https://shop.example/buy/";
    public string LicenseBanner => Session.License.Status.Message;
    public void Navigate(string key)
    {
        if(key.StartsWith("scan."))
        {
            // key[5..] strips "scan.", so "scan.deep" parses, ignoring case, to a member named
            // Deep. Enum.Parse throws if no member matches.
            Scan.Mode=Enum.Parse<ScanMode>(key[5..],true);
            // Sets step 1 with no source, step 2 with a source but no analysis, and step 3 when
            // both exist.
            Wizard.Step=Session.HasSource?(Session.Analysis is null?2:3):1;
            key="Wizard";
        }
        else if(key.StartsWith("RECOVER_IDS:"))
        {
            // key[12..] strips "RECOVER_IDS:". For "RECOVER_IDS:a,,a,b", empty entries are dropped
            // and duplicates collapse to {a,b}. Every row is then set or cleared, so earlier
            // selections are replaced.
            var set = new HashSet<string>(key[12..].Split(',', StringSplitOptions.RemoveEmptyEntries));
            foreach (var r in Results.AllRows) r.IsSelected = set.Contains(r.Recording.Id);
            // The count is of distinct requested ids, not of rows that matched.
            Session.Log.Info("RECOVER",$"{set.Count} video(s) carried from search results");
            key="Recover";
        }
        else if(key.StartsWith("RECOVER:"))
        {
            // key[8..] strips "RECOVER:". Only rows whose Id equals this value stay selected.
            var id = key[8..];
            foreach (var r in Results.AllRows) r.IsSelected = r.Recording.Id==id;
            Recover.Recalc();
            key="Recover";
        }
        // Unknown keys, including "Dashboard", fall through to Dashboard. Each visit to Recover or
        // Reports wraps it in a new PageFrame.
        object page=key switch
        {
            "Wizard"=>Wizard,"Results"=>Results,"Timeline"=>Timeline,"Preview"=>Preview,
            "Recover"=>new PageFrame("Recover","Restore the selected recordings",Recover),
            "Imaging"=>Imaging,"Cases"=>Cases,
            "Reports"=>new PageFrame("Reports","Generate case reports",Reports),
            "Evidence"=>Evidence,"License"=>License,"Settings"=>Settings,
            _=>Dashboard
        };
        // Cases reloads on every visit, and Recover recalculates on every visit, including after
        // the prefix branches.
        if(key=="Cases")Cases.Refresh();
        if(key=="Recover")Recover.Recalc();
        // CurrentKey changes before Current, so its notification is raised first.
        CurrentKey=key; Current=page;
    }
}
