/*
 * Scans the top level of a downloads folder for .iso, .zip, .msi and .exe files and builds one
 * InstallerCandidate per file, with reason and diagnostic texts and two marks. Installed-program
 * names are gathered once, from the registry and from AppxInstallChecker, and shared by every
 * builder. For archives and disk images, each .exe or .msi inside is copied to a temporary file so
 * the same MSI and EXE checkers can examine it. The strongest entry result then decides the
 * container's status. Candidates whose install status is ◯ or △ start selected, and the list ends
 * up sorted by size, largest first.
 */
using System.IO;
using System.IO.Compression;
using DiscUtils.Iso9660;
using InstallerSweeper.Models;

namespace InstallerSweeper.Services;

public static class InstallerScanner
{
    /// <summary>
    /// Rank orders these as ◯ 2, △ 1 and anything else 0; the same marks serve both the installer
    /// column and the install-status column.
    /// </summary>
    private const string YesMark = "◯";
    private const string LikelyMark = "△";
    private const string UnknownMark = "？";

    public static List<InstallerCandidate> Scan(string downloadsPath)
    {
        var results = new List<InstallerCandidate>();

        // A missing folder yields an empty list without reading the registry.
        if (!Directory.Exists(downloadsPath))
        {
            return results;
        }

        // ToList gathers the names once; the list is then shared by the .iso, .zip and .exe
        // builders.
        var installedDisplayNames = ExeInstallChecker.GetInstalledDisplayNames()
            .Concat(AppxInstallChecker.GetInstalledDisplayNames())
            .ToList();

        results.AddRange(ScanExtension(downloadsPath, extension: ".iso", info => BuildIsoReason(info, installedDisplayNames)));
        results.AddRange(ScanExtension(downloadsPath, extension: ".zip", info => BuildZipReason(info, installedDisplayNames)));
        results.AddRange(ScanExtension(downloadsPath, extension: ".msi", BuildMsiReason));
        results.AddRange(ScanExtension(downloadsPath, extension: ".exe", info => BuildExeReason(info, installedDisplayNames)));

        // OrderByDescending is stable, so files of equal size keep the extension order iso, zip,
        // msi, exe.
        return results.OrderByDescending(c => c.SizeBytes).ToList();
    }

    private static IEnumerable<InstallerCandidate> ScanExtension(
        string downloadsPath,
        string extension,
        Func<FileInfo, (string reason, string diagnostic, string installerMark, string installStatus)> buildReason)
    {
        // 拡張子でのフィルタリングはOSに委ねるが、念のためExtensionでもう一度確認する。
        foreach (var fullPath in Directory.EnumerateFiles(downloadsPath, "*" + extension))
        {
            var fileInfo = new FileInfo(fullPath);
            // On Windows a three-letter pattern such as "*.zip" can also match longer extensions
            // like ".zipx"; this test drops those.
            if (!string.Equals(fileInfo.Extension, extension, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // ScanExtension is lazy, so the builder for each file runs while AddRange enumerates
            // it.
            var (reason, diagnostic, installerMark, installStatus) = buildReason(fileInfo);
            // A ？ status, including every container with no matching entry, leaves the candidate
            // unselected.
            bool isSelected = installStatus is YesMark or LikelyMark;
            yield return new InstallerCandidate
            {
                FullPath = fileInfo.FullName,
                FileName = fileInfo.Name,
                SizeBytes = fileInfo.Length,
                LastWriteTime = fileInfo.LastWriteTime,
                Reason = reason,
                Diagnostic = diagnostic,
                IsInstallerMark = installerMark,
                InstallStatus = installStatus,
                IsSelected = isSelected
            };
        }
    }

    // ISO/ZIPなど、中身を確認できない形式に付ける理由＋「判定材料」の組み立て。Reasonは見たまま、
    // Diagnosticには「元になった情報そのもの」を入れる。未判定なので「？」。
    private static (string reason, string diagnostic, string installerMark, string installStatus) BuildCautiousReason(FileInfo info, string kind)
    {
        string reason = Strings.CautiousReason(kind);
        string diagnostic = $"拡張子={kind}によるルールベース判定（インストール状態などの追加確認は行っていない）";
        // Both marks are ？, so such files are never preselected.
        return (reason, diagnostic, UnknownMark, UnknownMark);
    }

    // ZIP内部に.exe/.msiが見つかったとき、それがインストール済みかを判定して
    // 理由の文言を変えるためのメソッド。
    internal static (string reason, string diagnostic, string installerMark, string installStatus) BuildZipReason(FileInfo info, IReadOnlyList<string> installedDisplayNames)
    {
        // The list is declared outside the try so that, if an exception occurs after listing (for
        // example while extracting an entry), the fallback below can still report the entries
        // found.
        var installerEntries = new List<ZipArchiveEntry>();
        try
        {
            using var archive = ZipFile.OpenRead(info.FullName);
            installerEntries = archive.Entries
                .Where(entry => entry.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                             || entry.Name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // 複数ファイルが含まれる場合、もっとも強い結果（インストール済み＞可能性あり＞判定不可）を
            // 候補全体の判定として採用する。
            (string reason, string diagnostic, string installStatus)? best = null;
            foreach (var entry in installerEntries)
            {
                var entryResult = CheckZipEntry(entry, installedDisplayNames);
                // Entries that gave no match return null and are ignored. The strict comparison
                // keeps the earliest entry on a tie, and a ◯ entry cannot be displaced.
                if (entryResult is { } result &&
                    (best is null || Rank(result.installStatus) > Rank(best.Value.installStatus)))
                {
                    best = result;
                }
            }

            if (best is { } chosen)
            {
                // Containers always get △ as the installer mark, because only their contents, not
                // the file itself, are installers.
                return (chosen.reason, chosen.diagnostic, LikelyMark, chosen.installStatus);
            }
        }
        catch (InvalidDataException)
        {
            // 読めないZIPは、それまでに見つかったエントリ数による判定へ進む。
        }
        catch (IOException)
        {
            // ファイルロックなどで読めなかった場合も同様に扱う。
        }

        // This is reached when entries exist but none matched, or when reading failed after
        // listing. The candidate gets △ as installer mark but ？ as status, so it is not selected.
        // If opening the archive itself failed, the list is empty and the cautious rule applies.
        if (installerEntries.Count > 0)
        {
            string reasonText = Strings.ContainerEntriesDetectedNoMatch("ZIP", installerEntries.Count);
            string diagnostic = "ZIP内エントリ: " + string.Join(", ", installerEntries.Select(e => e.FullName));
            return (reasonText, diagnostic, LikelyMark, UnknownMark);
        }

        return BuildCautiousReason(info, Strings.KindZipArchive);
    }

    // ISO内部に.msi/.exeが見つかったとき、それがインストール済みかを判定して
    // 理由の文言を変えるためのメソッド。
    internal static (string reason, string diagnostic, string installerMark, string installStatus) BuildIsoReason(FileInfo info, IReadOnlyList<string> installedDisplayNames)
    {
        var installerEntries = new List<DiscUtils.DiscFileInfo>();
        try
        {
            using var stream = File.OpenRead(info.FullName);
            // Joliet is read so that long and mixed-case names keep their .exe/.msi endings, and
            // the ISO 9660 version suffix (";1") is hidden so that names end with them.
            using var iso = new CDReader(stream, joliet: true, hideVersions: true);

            // Searches every directory of the image, not just the root.
            installerEntries = iso.Root.GetFiles("*.*", SearchOption.AllDirectories)
                .Where(entry => entry.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                             || entry.Name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                .ToList();

            (string reason, string diagnostic, string installStatus)? best = null;
            // Same best-result selection as for ZIP entries: ◯ beats △, and ties keep the earliest
            // entry.
            foreach (var entry in installerEntries)
            {
                var entryResult = CheckIsoEntry(entry, installedDisplayNames);
                if (entryResult is { } result &&
                    (best is null || Rank(result.installStatus) > Rank(best.Value.installStatus)))
                {
                    best = result;
                }
            }

            if (best is { } chosen)
            {
                return (chosen.reason, chosen.diagnostic, LikelyMark, chosen.installStatus);
            }
        }
        catch (IOException)
        {
            // 読めないISOは、それまでに見つかったエントリ数による判定へ進む。
        }

        if (installerEntries.Count > 0)
        {
            string reasonText = Strings.ContainerEntriesDetectedNoMatch("ISO", installerEntries.Count);
            string diagnostic = "ISO内エントリ: " + string.Join(", ", installerEntries.Select(e => e.FullName));
            return (reasonText, diagnostic, LikelyMark, UnknownMark);
        }

        return BuildCautiousReason(info, Strings.KindIsoImage);
    }

    // ISO内のエントリはファイルパスを必要とするチェッカーに渡すため、一時ファイルへ書き出してから判定する。
    private static (string reason, string diagnostic, string installStatus)? CheckIsoEntry(DiscUtils.DiscFileInfo entry, IReadOnlyList<string> installedDisplayNames)
    {
        bool isMsi = entry.Name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
        // A fresh GUID name keeps entries with the same name apart. The extension is kept because
        // the checkers are given only the path.
        string tempPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}{(isMsi ? ".msi" : ".exe")}");
        try
        {
            using (var source = entry.OpenRead())
            using (var destination = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            {
                source.CopyTo(destination);
            }

            if (isMsi)
            {
                var result = MsiInstallChecker.Check(tempPath);
                // An MSI entry counts only when confirmed installed; false or unknown returns
                // null, so it does not affect the best result.
                if (result.IsInstalled == true)
                {
                    string reason = Strings.ContainerEntryInstalled("ISO", entry.Name, result.MatchedDisplayName ?? Strings.GenericSoftwareName);
                    string diagnostic = $"ISOエントリ=\"{entry.FullName}\" / {result.Detail}";
                    return (reason, diagnostic, YesMark);
                }
            }
            else
            {
                ExeCheckResult exeResult = ExeInstallChecker.Check(tempPath, installedDisplayNames);
                bool resultLikelyInstalled = exeResult.IsLikelyInstalled == true;
                string? resultMatchedName = exeResult.MatchedDisplayName;

                if (!resultLikelyInstalled)
                {
                    // Unlike BuildExeReason, this fallback runs without requiring an installer
                    // keyword in the entry name.
                    ExeCheckResult fileNameResult = ExeInstallChecker.CheckByFileName(entry.Name, installedDisplayNames);
                    if (fileNameResult.IsLikelyInstalled == true)
                    {
                        resultLikelyInstalled = true;
                        resultMatchedName = fileNameResult.MatchedDisplayName;
                    }
                }

                if (resultLikelyInstalled)
                {
                    string reason = Strings.ContainerEntryInstalled("ISO", entry.Name, resultMatchedName);
                    string diagnostic = $"ISOエントリ=\"{entry.FullName}\" / ProductName=\"{exeResult.ProductName}\"またはファイル名からの推測名が" +
                        $"DisplayName=\"{resultMatchedName}\"とあいまい一致";
                    // EXE matches inside a container are only △; ◯ comes only from MSI results.
                    return (reason, diagnostic, LikelyMark);
                }
            }
        }
        finally
        {
            try
            {
                // The finally block runs even when copying or checking throws. That exception
                // still propagates to BuildIsoReason, and the temporary copy is removed either
                // way.
                File.Delete(tempPath);
            }
            catch (IOException)
            {
                // 一時ファイルの削除失敗はスキャン全体を止めるような致命的なエラーではない（一時フォルダに不要なファイルが残るだけ）
            }
        }

        return null;
    }

    /// <summary>
    /// Unknown or null statuses rank 0, below any match.
    /// </summary>
    private static int Rank(string? installStatus) => installStatus switch
    {
        YesMark => 2,
        LikelyMark => 1,
        _ => 0
    };

    private static (string reason, string diagnostic, string installStatus)? CheckZipEntry(ZipArchiveEntry entry, IReadOnlyList<string> installedDisplayNames)
    {
        bool isMsi = entry.Name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
        string tempPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}{(isMsi ? ".msi" : ".exe")}");
        try
        {
            // Unlike the ISO path, no stream is opened here; ZipArchiveEntry writes the file
            // directly, overwriting any existing file at the GUID path.
            entry.ExtractToFile(tempPath, overwrite: true);

            if (isMsi)
            {
                var result = MsiInstallChecker.Check(tempPath);
                if (result.IsInstalled == true)
                {
                    string reason = Strings.ContainerEntryInstalled("ZIP", entry.Name, result.MatchedDisplayName ?? Strings.GenericSoftwareName);
                    string diagnostic = $"ZIPエントリ=\"{entry.FullName}\" / {result.Detail}";
                    return (reason, diagnostic, YesMark);
                }
            }
            else
            {
                ExeCheckResult exeResult = ExeInstallChecker.Check(tempPath, installedDisplayNames);
                bool resultLikelyInstalled = exeResult.IsLikelyInstalled == true;
                string? resultMatchedName = exeResult.MatchedDisplayName;

                if (!resultLikelyInstalled)
                {
                    // Falls back to the name guessed from the entry's file name, without the
                    // keyword requirement used for top-level .exe files.
                    ExeCheckResult fileNameResult = ExeInstallChecker.CheckByFileName(entry.Name, installedDisplayNames);
                    if (fileNameResult.IsLikelyInstalled == true)
                    {
                        resultLikelyInstalled = true;
                        resultMatchedName = fileNameResult.MatchedDisplayName;
                    }
                }

                if (resultLikelyInstalled)
                {
                    string reason = Strings.ContainerEntryInstalled("ZIP", entry.Name, resultMatchedName);
                    string diagnostic = $"ZIPエントリ=\"{entry.FullName}\" / ProductName=\"{exeResult.ProductName}\"またはファイル名からの推測名が" +
                        $"DisplayName=\"{resultMatchedName}\"とあいまい一致";
                    return (reason, diagnostic, LikelyMark);
                }
            }
        }
        finally
        {
            try
            {
                // Same cleanup as CheckIsoEntry: exceptions from extraction or checks still reach
                // BuildZipReason after the file is removed.
                File.Delete(tempPath);
            }
            catch (IOException)
            {
                // 一時ファイルの削除失敗はスキャン全体を止めるような致命的なエラーではない（一時フォルダに不要なファイルが残るだけ）
            }
        }

        return null;
    }

    private static (string reason, string diagnostic, string installerMark, string installStatus) BuildMsiReason(FileInfo info)
    {
        var result = MsiInstallChecker.Check(info.FullName);
        // Three texts for true, false and null. Only true changes the status mark; false shows the
        // "not installed" text while the status stays ？.
        string reason = result.IsInstalled == true
            ? Strings.MsiInstalled(result.MatchedDisplayName ?? Strings.GenericSoftwareName)
            : result.IsInstalled == false
                ? Strings.NotCurrentlyInstalled
                : Strings.InstallStatusUnknown;
        string installStatus = result.IsInstalled == true ? YesMark : UnknownMark;
        // Every .msi gets ◯ as installer mark, and result.Detail becomes the diagnostic unchanged.
        return (reason, result.Detail, YesMark, installStatus);
    }

    // .exeはファイル名のキーワードとバージョン情報（ProductName）から、インストール済みかを推定する。
    private static (string reason, string diagnostic, string installerMark, string installStatus) BuildExeReason(FileInfo info, IReadOnlyList<string> installedDisplayNames)
    {
        string nameLower = info.Name.ToLowerInvariant();
        // Substring test on the lower-cased name: "SetupTool.exe" matches "setup". "インストール" is
        // unaffected by lower-casing.
        bool hasInstallerKeyword = ExeInstallChecker.InstallerKeywords.Any(keyword => nameLower.Contains(keyword));

        ExeCheckResult productNameResult = ExeInstallChecker.Check(info.FullName, installedDisplayNames);

        // ProductNameで一致しなかった場合に限り、ファイル名からキーワード（"Installer"/"Setup"など）を除いた
        // 推測名でも照合を試みるフォールバック。
        ExeCheckResult? fileNameFallbackResult = null;
        // The file-name fallback runs only when the name has a keyword and the ProductName check
        // did not report true.
        if (hasInstallerKeyword && productNameResult.IsLikelyInstalled != true)
        {
            ExeCheckResult candidate = ExeInstallChecker.CheckByFileName(info.Name, installedDisplayNames);
            if (candidate.IsLikelyInstalled == true)
            {
                fileNameFallbackResult = candidate;
            }
        }

        // The fallback's name wins when present, because that path is only taken when the
        // ProductName check did not match.
        string? matchedDisplayName = fileNameFallbackResult?.MatchedDisplayName ?? productNameResult.MatchedDisplayName;
        bool isInstalled = productNameResult.IsLikelyInstalled == true || fileNameFallbackResult is not null;
        string diagnosticText;
        if (fileNameFallbackResult is { } fallback)
        {
            diagnosticText = $"ファイル名キーワード一致={hasInstallerKeyword}／ProductName=\"{productNameResult.ProductName}\"は一致せず、" +
                $"ファイル名からの推測名=\"{fallback.ProductName}\"がDisplayName=\"{fallback.MatchedDisplayName}\"と" +
                "あいまい一致（インストール済みと推定・ファイル名推測によるフォールバック）";
        }
        else if (productNameResult.ProductName is null)
        {
            // ProductName is null only when both version fields are null; blank or too-short
            // values fall through to the last branch.
            diagnosticText = $"ファイル名キーワード一致={hasInstallerKeyword}／バージョン情報からProductNameを取得できず";
        }
        else if (productNameResult.IsLikelyInstalled == true)
        {
            diagnosticText = $"ファイル名キーワード一致={hasInstallerKeyword}／ProductName=\"{productNameResult.ProductName}\" が" +
                $"レジストリDisplayName=\"{productNameResult.MatchedDisplayName}\"とあいまい一致（インストール済みと推定）";
        }
        else
        {
            // This also covers ProductName values that were blank or shorter than 3 characters,
            // because Check returns them with a null status.
            diagnosticText = $"ファイル名キーワード一致={hasInstallerKeyword}／ProductName=\"{productNameResult.ProductName}\"、" +
                "インストール済みソフトとの一致なし";
        }

        // 左の記号はファイル名キーワードの有無で、InstallStatusはインストール済みと推定できたかで決める。
        string installerMark = hasInstallerKeyword ? LikelyMark : UnknownMark;
        // Only △ or ？ are possible for .exe files; ◯ is never given without MSI data.
        string installStatus = isInstalled ? LikelyMark : UnknownMark;
        if (isInstalled)
        {
            return (Strings.ExeInstalled(matchedDisplayName, hasInstallerKeyword), diagnosticText, installerMark, installStatus);
        }

        // A keyword without a match gets the "unconfirmed" text; a file with neither keyword nor
        // match gets the cautious text.
        if (hasInstallerKeyword)
        {
            return (Strings.InstallStatusUnconfirmed, diagnosticText, installerMark, installStatus);
        }

        return (Strings.CautiousExeReason, diagnosticText, installerMark, installStatus);
    }
}
