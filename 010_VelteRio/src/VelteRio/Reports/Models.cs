using System;
using VelteRio.Core;

namespace VelteRio.Reports;

/// <summary>Display tone of a metadata cell — drives the status colour / badge.</summary>
public enum CellTone { Normal = 0, Good = 1, Warn = 2, Bad = 3, Muted = 4 }

/// <summary>Which output formats a report is written in.</summary>
[Flags]
public enum ReportFormats { None = 0, Pdf = 1, Html = 2, Csv = 4, Json = 8, All = Pdf | Html | Csv | Json }
