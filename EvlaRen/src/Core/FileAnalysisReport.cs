/*
 * Defines a positional record holding the outcome of analysing one file: its path, size, SHA-256
 * hash and entropy, PE format flags, any known-malware match, the suspicious indicators found, and
 * a verdict with confidence and explanation.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.Win32;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace EvlaRen.Core;

/// <summary>
/// Record equality compares SuspiciousIndicators by list reference, so two reports with identical
/// indicator contents in separate lists are not equal.
/// </summary>
public record FileAnalysisReport(
    string FilePath,
    string FileName,
    long FileSize,
    string Sha256,
    double Entropy,
    bool IsPeFile,
    bool Is64Bit,
    bool IsKnownMalware,
    string MalwareLabel,
    List<string> SuspiciousIndicators,
    string Verdict,
    int Confidence,
    string Explanation);
