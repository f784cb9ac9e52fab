namespace VelteRio.UI.ViewModels;

/// <summary>Шаг мастера в шапке.</summary>
public sealed record WizardStep(int Number, string Title, string Hint);

/// <summary>Строка сводки по поставщику: имя, уровень, примечание и признак обнаружения.</summary>
public sealed record VendorRow(string Vendor, string Level, string Note, bool Detected);
