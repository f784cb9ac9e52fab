/*
 * Drives license activation and removal. A purchase code is exchanged online for a key, which is
 * then checked locally, while other input is checked locally as a key. Removal first tries to
 * release a purchase code on the server. License change events and both commands end in
 * RefreshLicense, which re-reads the displayed license values and re-evaluates whether removal is
 * allowed.
 */
using VelteRio.Licensing;

namespace VelteRio.UI.ViewModels;

public sealed class LicenseViewModel : ObservableObject
{
    private readonly AppSession _app;
    private string _key = "";
    private string _status = "";

    public LicenseViewModel(AppSession s)
    {
        _app = s;
        // Activation is enabled only for non-blank input; the Key setter re-evaluates this on each
        // edit.
        ActivateCommand = new AsyncRelayCommand(ActivateAsync, () => Key.Trim().Length > 0);
        // Removal is enabled only while licensed; RefreshLicense re-evaluates it after every
        // change.
        RemoveCommand = new AsyncRelayCommand(RemoveAsync, () => _app.License.Status.IsLicensed);
        BuyCommand = new RelayCommand(() => _app.Ui.OpenPath("https://shop.example/velterio/koeb"));
        // Change notifications may arrive off the UI thread, so the refresh is dispatched.
        s.License.Changed += _ => s.Ui.Dispatch(RefreshLicense);
    }

    public string Edition => _app.License.Status.EditionName;
    public string Message => _app.License.Status.Message;
    public string MachineId => _app.License.MachineId;
    public string? PurchaseCode => _app.License.PurchaseCode;
    public string Features =>
        "Kerne: scanning, gendannelse, DVR-scanning, RAID, videoen i UI'en, Forensik, Kit, filtre, hv2-eksport.\n" +
        "Team: tidslinje, automatisk TrueCrypt/VeraCrypt-adgang, videoafspiller.\n" +
        "Professionel: retsgyldig rapport, eksport til MP4/AVI, sag som kontortid, bookmærkning af beviser.\n" +
        "Etablering: samlet disk-billede, fælles mærker, oversigt over alle sagerne.";

    public string Key { get => _key; set { Set(ref _key, value); ActivateCommand.Refresh(); } }
    public string Status { get => _status; private set => Set(ref _status, value); }

    public AsyncRelayCommand ActivateCommand { get; }
    public AsyncRelayCommand RemoveCommand { get; }
    public RelayCommand BuyCommand { get; }

    /// <summary>
    /// Accepts either a purchase code or a raw license key. A purchase code is
    /// exchanged online for a license key.
    /// </summary>
    public async Task ActivateAsync()
    {
        var input = Key.Trim();

        // Input is routed by its shape: purchase codes go online, anything else is tried as a key.
        if (HttpsLicenseService.LooksLikePurchaseCode(input))
        {
            Status = "Aktiverer over internettet…";
            var result = await _app.LicenseService.ActivateAsync(input, _app.License.MachineId, CancellationToken.None);

            // On a failed exchange the server's message is shown and Key keeps the input so it can
            // be corrected.
            if (!result.Success || result.LicenseKey == null)
            {
                Status = result.Message;
                return;
            }

            // Activate returns null on success, otherwise an error text; a server key is still
            // checked locally.
            var error = _app.License.Activate(result.LicenseKey);
            if (error != null)
            {
                Status = "Serveren sendte en nøgle, der ikke kunne verificeres: " + error;
                return;
            }

            // The purchase code is stored only after its key verified, so removal can release it
            // on the server later.
            _app.License.RememberPurchaseCode(input);
            Status = "Aktiveret. " + result.Message;
        }
        else
        {
            var error = _app.License.Activate(input);
            Status = error ?? "Softwaren er låst op.";
            // On error the input stays in Key; only success continues to clear it and log.
            if (error != null) return;
        }

        Key = "";
        _app.Log.Info("licens", "Softwaren er låst op: " + _app.License.Status.EditionName + ".");
        RefreshLicense();
    }

    /// <summary>
    /// The local license is removed even when the server release fails or no purchase code is
    /// stored; only declining the confirmation leaves it in place.
    /// </summary>
    private async Task RemoveAsync()
    {
        if (!_app.Ui.Confirm("Fjern licensen", "Softwaren skifter tilbage til enkeltlåsen."))
            return;

        var code = _app.License.PurchaseCode;
        if (code != null)
        {
            var released = await _app.LicenseService.DeactivateAsync(code, _app.License.MachineId, CancellationToken.None);
            Status = released ? "Licensen er frigivet på serveren." : "Kunne ikke nå serveren — licensen er fjernet her alligevel.";
        }
        else
        {
            Status = "Her var ingen aktiveret licens.";
        }

        _app.License.Remove();
        _app.Log.Info("licens", "Licensen er fjernet.");
        RefreshLicense();
    }

    private void RefreshLicense()
    {
        OnPropertyChanged(nameof(Edition));
        OnPropertyChanged(nameof(Message));
        OnPropertyChanged(nameof(MachineId));
        RemoveCommand.Refresh();
    }
}
