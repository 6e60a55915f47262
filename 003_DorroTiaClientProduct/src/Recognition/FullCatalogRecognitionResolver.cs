/*
 * Resolves catalog products to local installations and reports, for each product and root, whether
 * the installation is confirmed and which executables count as gameplay, launcher or helper
 * processes. Resolve first indexes catalog products by store identity and by install-hint folder
 * name. It then pairs discovered store records and manual roots with products as associations
 * keyed by product and root. Each association is then checked on disk through root existence, GOG
 * task sidecars, package manifests, catalog and store launch entries, engine layouts and finally a
 * walk of the root's files; all of these share one DiscoveryBudget and per-call caches. The
 * resulting rules become runtime game definitions, which are merged with reviewed definitions into
 * an installation index, and every catalog product ends with at least one capability row.
 */
using System.Collections.ObjectModel;
using DorroTia.Client.Product.Discovery;

namespace DorroTia.Client.Product.Recognition;

/// <summary>
/// 全量产品目录识别解析器。
/// 输入为商店安装记录、已审核的游戏定义与用户显式安装根目录；输出为
/// <c>GameIdentityDefinition</c>、统一安装索引与每个产品的能力状态。
/// </summary>
public static class FullCatalogRecognitionResolver
{
    /// <summary>
    /// Case-insensitive executable names of runtimes, script hosts, store clients and emulators. A
    /// single file with one of these names can host many different programs, so it is never
    /// accepted as a gameplay entry. The per-association role lookup treats such a name as
    /// auxiliary, and the static RoleOf treats it as a launcher.
    /// </summary>
    private static readonly HashSet<string> Shared =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "java", "javaw", "java.exe", "javaw.exe", "dotnet.exe", "node.exe",
            "python.exe", "pythonw.exe", "cmd.exe", "powershell.exe", "pwsh.exe",
            "wscript.exe", "cscript.exe", "rundll32.exe", "steam.exe",
            "epicgameslauncher.exe", "galaxyclient.exe", "goggalaxy.exe",
            "upc.exe", "uplay.exe", "ubisoftconnect.exe", "battle.net.exe",
            "ealauncher.exe", "eadesktop.exe", "rockstargameslauncher.exe",
            "dosbox.exe", "dosbox-x.exe", "scummvm.exe", "ruby.exe"
        };

    /// <summary>
    /// <paramref name="windowsBitness"/> must be 32, 64 or unset; on a Windows
    /// host an unset value defaults to the operating system's bitness.
    /// <paramref name="knownStoreOwners"/> 提供已声明该商店身份的游戏 ID；
    /// 存在多个所有者时，该安装被视为有歧义。
    /// </summary>
    public static FullCatalogResolution Resolve(
        FullRecognitionCatalog catalog,
        DiscoveryReport discovery,
        IDiscoveryFileSystem files,
        IEnumerable<GameIdentityDefinition>? reviewedDefinitions = null,
        IEnumerable<ManualGameInstallation>? manual = null,
        IReadOnlyList<FullObservedProcessImage>? observed = null,
        IFullCatalogExecutableInspector? executableInspector = null,
        int? windowsBitness = null, CancellationToken cancellationToken = default,
        Func<StoreGameIdentity, IEnumerable<string>>? knownStoreOwners = null)
    {
        // The cancellation token and the null checks are tested before any work, so an
        // already-cancelled call throws instead of returning a partial result.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(catalog); ArgumentNullException.ThrowIfNull(discovery);
        ArgumentNullException.ThrowIfNull(files);
        // Any value other than 32 or 64 is rejected, so later string comparisons against GOG
        // bitness values only ever see "32" or "64".
        if (windowsBitness is not (null or 32 or 64))
            throw new ArgumentException("WINDOWS_BITNESS_INVALID");
        // Outside Windows the bitness stays unset unless the caller passes it, and no default
        // inspector is created; bitness-specific conditions then report
        // WINDOWS_BITNESS_UNCONFIRMED.
        if (OperatingSystem.IsWindows())
        {
            windowsBitness ??= Environment.Is64BitOperatingSystem ? 64 : 32;
            // A default inspector is only created for the real Windows file system; with any other
            // file system and no inspector, executable format checks report
            // EXECUTABLE_FORMAT_INSPECTION_UNAVAILABLE.
            executableInspector ??= files is WindowsDiscoveryFileSystem
                ? new WindowsFullCatalogExecutableInspector() : null;
        }
        var reviewed = (reviewedDefinitions ?? []).ToArray();
        var manualRows = (manual ?? []).ToArray();
        // ToDictionary throws on duplicate keys, so product IDs in the catalog and game IDs among
        // reviewed definitions must be unique under ordinal comparison.
        var byProduct = catalog.Products.ToDictionary(p => p.ProductId, StringComparer.Ordinal);
        var reviewedById = reviewed.ToDictionary(p => p.GameId, StringComparer.Ordinal);
        // Reviewed store claims are grouped by source and source ID only; the store namespace is
        // compared later through StoreMatches or list membership.
        var reviewedStores = reviewed.SelectMany(d => d.Stores.Select(s => (Store: s, Definition: d)))
            .GroupBy(x => (x.Store.Source, x.Store.SourceId))
            .ToDictionary(g => g.Key, g => g.ToArray());
        var productIds = new Dictionary<string, string>(StringComparer.Ordinal);
        // Decides whether a product is the only catalog product declaring a given store identity;
        // only exclusive stores may map a product onto a reviewed game ID.
        var sourceAssociations = new FullCatalogStoreAssociation(catalog.Products);
        var byStore = new Dictionary<(string, string), List<(FullRecognitionProduct P, StoreGameIdentity S)>>();
        var byInstallHint = new Dictionary<string, List<(FullRecognitionProduct P, FullInstallHint H)>>(StringComparer.OrdinalIgnoreCase);
        // Warnings start from the discovery diagnostics and are held in an ordinal set, so each
        // repeated code appears once in the final sorted output.
        var warnings = discovery.Diagnostics.ToHashSet(StringComparer.Ordinal);
        // One association per product and root; the root part of the key is upper-cased in
        // AddAssociation, so roots that differ only in letter case merge.
        var associations = new Dictionary<(string Product, string Root), Association>();
        var budget = new DiscoveryBudget(cancellationToken);
        var inventoryCache = new Dictionary<string, Inventory>(StringComparer.OrdinalIgnoreCase);
        var checkedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inspectionCache = new Dictionary<string, FullExecutableInspection>(StringComparer.OrdinalIgnoreCase);
        var capabilities = new List<FullCatalogCapability>();
        var runtimeInstallations = new Dictionary<string, List<GameResolvedInstallation>>(StringComparer.Ordinal);
        var manualIds = new List<ManualGameInstallation>();
        var reviewedInstallations = new Dictionary<string, List<GameResolvedInstallation>>(StringComparer.Ordinal);
        // The result counts as cancelled if discovery itself was cancelled, even when this
        // resolution finishes.
        bool cancelled = discovery.Canceled;
        var observedImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only images that are verified and own a main window are kept. They are used later to
        // break a tie between several GUI executables in one root.
        foreach (var image in observed ?? [])
        {
            if (!image.ImageVerified || !image.HasMainWindow) continue;
            try { observedImages.Add(DiscoveryPath.Normalize(image.ImagePath)); }
            catch (InvalidDataException) { warnings.Add("OBSERVED_IMAGE_PATH_INVALID"); }
        }

        foreach (var product in catalog.Products)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Eligible reviewed claims come from exclusive store identities, and the reviewed
            // store must itself appear in the product's store list, so a reviewed claim under a
            // different namespace does not count.
            var eligible = product.Stores.Where(s => sourceAssociations.IsExclusive(product.ProductId, s))
                .SelectMany(s => reviewedStores.GetValueOrDefault((s.Source, s.SourceId)) ?? [])
                .Where(x => product.Stores.Contains(x.Store));
            var reviewedIds = eligible
                .Select(x => x.Definition.GameId).Distinct(StringComparer.Ordinal).ToArray();
            // Example: product "p1" declares an exclusive store that only reviewed game "g7" also
            // declares. With CanonicalIdentities false and no reviewed definition named "p1",
            // productIds["p1"] is "g7". With two reviewed games, "p1" is kept and the ambiguity
            // warning is added.
            productIds[product.ProductId] = catalog.CanonicalIdentities ||
                reviewedById.ContainsKey(product.ProductId)
                    ? product.ProductId : reviewedIds.Length == 1 ? reviewedIds[0] : product.ProductId;
            if (reviewedIds.Length > 1) warnings.Add("REVIEWED_PRODUCT_ASSOCIATION_AMBIGUOUS");
            foreach (var store in product.Stores)
            {
                var key = (store.Source, store.SourceId);
                if (!byStore.TryGetValue(key, out var rows)) byStore[key] = rows = [];
                rows.Add((product, store));
            }
            foreach (var hint in product.InstallHints)
            {
                // Example: "<base>\Foo\" becomes "<base>/Foo", then "Foo". Expressions that still
                // contain a separator or fail the segment check are dropped, because they are
                // matched against a single folder name.
                var expression = hint.Expression.Replace('\\', '/').Trim('/');
                if (expression.StartsWith("<base>/", StringComparison.Ordinal))
                    expression = expression[7..];
                if (!DiscoveryPath.Segment(expression)) continue;
                if (!byInstallHint.TryGetValue(expression, out var rows))
                    byInstallHint[expression] = rows = [];
                rows.Add((product, hint));
            }
        }

        // OperationCanceledException from the budget or the token anywhere in discovery matching,
        // manual rows or association checks is caught below. Rows produced so far are kept, and
        // the result is marked cancelled.
        try
        {
        foreach (var found in discovery.Items)
        {
            budget.Check();
            string root;
            // An unparsable root skips only this record; the code is noted on the budget and
            // merged into the warnings at the end.
            try { root = DiscoveryPath.Normalize(found.Root); }
            catch (InvalidDataException) { budget.Note("INSTALLATION_PATH_INVALID"); continue; }
            var identity = new StoreGameIdentity(found.Source, found.SourceId, found.StoreNamespace);
            // Products whose declared store matches source, source ID and, when declared,
            // namespace. DistinctBy keeps one entry per product even if it declares the same store
            // twice.
            var exactProducts = (byStore.GetValueOrDefault((found.Source, found.SourceId)) ?? [])
                .Where(e => StoreMatches(e.S, identity)).Select(e => e.P).DistinctBy(p => p.ProductId).ToArray();
            if (exactProducts.Length > 0)
            {
                var reviewedMatches = reviewedStores.GetValueOrDefault((found.Source, found.SourceId)) ?? [];
                var reviewedIds = exactProducts.Select(p => productIds[p.ProductId])
                    .Concat(reviewedMatches.Where(x => StoreMatches(x.Store, identity))
                        .Select(x => x.Definition.GameId));
                // Owners combine the mapped IDs of the matching products, reviewed games claiming
                // this identity, and IDs reported by knownStoreOwners. Example: the product maps
                // to "g7", reviewed "g7" matches and the callback returns "g7" and "g9"; the
                // owners are {g7, g9}, so the association is ambiguous.
                var installedOwners = knownStoreOwners?.Invoke(identity) ?? [];
                var owners = reviewedIds.Concat(installedOwners)
                    .Distinct(StringComparer.Ordinal).ToArray();
                foreach (var product in exactProducts)
                    AddAssociation(product, root, found,
                        "CONFIRMED_STORE_INSTALL_RECORD",
                        exactProducts.Length > 1 || owners.Length > 1);
                continue;
            }
            // Records from these four stores carry store IDs; when no product claims the ID, they
            // are not matched by folder name.
            if (found.Source is "Steam" or "Epic" or "GOG" or "Microsoft") continue;
            // The folder-name fallback compares only the root's last segment with the normalized
            // install hints, case-insensitively.
            var basename = DiscoveryPath.Name(root);
            var candidates = byInstallHint.GetValueOrDefault(basename) ?? [];
            // Hint conditions are checked against this record's identity only; no missing set is
            // passed, so failed conditions leave no gap codes.
            var matches = candidates
                .Where(e => ConditionsApply(e.H.Conditions, [identity], windowsBitness, null))
                .Select(e => e.P)
                .DistinctBy(p => p.ProductId)
                .ToArray();
            if (matches.Length == 0) continue;
            // More than one product sharing a folder name marks every matching association as
            // ambiguous.
            foreach (var product in matches)
                AddAssociation(product, root, found,
                    "INSTALL_EXPRESSION_AND_REGISTERED_ROOT", matches.Length > 1);
        }

        foreach (var manualRow in manualRows)
        {
            budget.Check();
            string root;
            try { root = DiscoveryPath.Normalize(manualRow.Root); }
            catch (InvalidDataException) { budget.Note("INSTALLATION_PATH_INVALID"); continue; }
            // Manual rows name either a catalog product ID or a reviewed game ID; catalog products
            // win when both exist.
            if (byProduct.TryGetValue(manualRow.GameId, out var product))
            {
                // An explicit manual association is authoritative and never ambiguous.
                var association = AddAssociation(product, root,
                    new InstalledGameHint(product.DisplayName, root, "Manual",
                        product.ProductId), "EXPLICIT_PRODUCT_ROOT", false);
                // AddAssociation returns the shared row for this product and root, so this also
                // clears ambiguity set earlier by a discovered store record for the same root.
                association.Ambiguous = false;
            }
            else if (reviewedById.ContainsKey(manualRow.GameId))
            {
                // Reviewed games entered manually skip the checks below and go straight to the
                // installation index with their own executable rules.
                manualIds.Add(new ManualGameInstallation(manualRow.GameId, root));
            }
            else warnings.Add("MANUAL_GAME_UNKNOWN");
        }

        // Each association is checked in a fixed order: root, ambiguity, reviewed rules, declared
        // local tasks, launch entries, engine layout, and then the generic file walk. Each path
        // ends with exactly one AddCapability call.
        foreach (var association in associations.Values)
        {
            budget.Check();
            var missing = new HashSet<string>(StringComparer.Ordinal);
            var evidence = new HashSet<string>(association.Evidence, StringComparer.Ordinal);
            // A file-system rejection of a reparse point or an unexpected entry type counts as
            // absent; other exceptions reach the caller's recoverable-error handlers.
            bool Exists(string path, bool directory)
            {
                try { return files.Exists(path, directory, budget); }
                catch (InvalidDataException e) when (e.Message == "REPARSE_OR_TYPE_REJECTED") { return false; }
            }
            // Breadth-first walk of every file and directory under a root, cached for the whole
            // call, so the engine-wrapper step and the generic step share one walk for the same
            // root.
            Inventory Inventory(string root)
            {
                if (inventoryCache.TryGetValue(root, out var cached)) return cached;
                var inventory = new Inventory();
                // The inventory is cached before the walk starts; a failure marks it incomplete
                // instead of removing it, so later lookups reuse the partial result.
                inventoryCache[root] = inventory;
                var pending = new Queue<string>();
                pending.Enqueue(root); inventory.Directories.Add(root);
                while (pending.TryDequeue(out var directory))
                {
                    budget.Check();
                    try
                    {
                        foreach (var name in files.EnumerateNames(directory, budget))
                        {
                            budget.Check();
                            // Names that are not a single valid segment are skipped, so the walk
                            // never leaves the directory being listed.
                            if (!DiscoveryPath.Segment(name)) continue;
                            var child = DiscoveryPath.Child(directory, name);
                            // Directories.Add returns false for a path already seen, so each
                            // directory is enqueued at most once even if it is reached twice.
                            if (Exists(child, true))
                            {
                                if (inventory.Directories.Add(child)) pending.Enqueue(child);
                            }
                            else if (Exists(child, false)) inventory.Files.Add(child);
                        }
                    }
                    catch (Exception e) when (InstalledGameDiscovery.Recoverable(e))
                    {
                        // Entries listed before the failure are kept. Complete false stops the
                        // engine and single-GUI steps from guessing on a partial view.
                        inventory.Complete = false; budget.Note("EXECUTABLE_INVENTORY_UNREADABLE");
                    }
                }
                return inventory;
            }

            FullExecutableInspection Inspect(string path)
            {
                if (inspectionCache.TryGetValue(path, out var cached)) return cached;
                // Without an inspector the result is not cached. The later check that every
                // eligible file was inspected then fails, and the single-GUI choice is not made.
                if (executableInspector is null) return new FullExecutableInspection(false);
                try
                {
                    return inspectionCache[path] =
                        executableInspector.Inspect(path, budget);
                }
                catch (Exception e) when (InstalledGameDiscovery.Recoverable(e))
                {
                    // Failed inspections are not cached either, so one unreadable header blocks
                    // the single-GUI choice for the whole root.
                    budget.Note("EXECUTABLE_HEADER_UNREADABLE");
                    return new FullExecutableInspection(false);
                }
            }

            bool rootExists;
            try
            {
                // The root is counted as checked before the existence test, so unreadable roots
                // also add to the reported count.
                checkedRoots.Add(association.Root);
                rootExists = Exists(association.Root, true);
            }
            catch (Exception e) when (InstalledGameDiscovery.Recoverable(e))
            {
                budget.Note("INSTALLATION_ROOT_UNREADABLE");
                AddCapability(false, false, false, ["INSTALLATION_ROOT_UNREADABLE"]);
                continue;
            }
            // A missing root still yields a capability row. Its installed flag is false, and the
            // evidence holds only what was collected at association time.
            if (!rootExists)
            { AddCapability(false, false, false,
                ["INSTALLATION_ROOT_MISSING_OR_CHANGED"]); continue; }
            // Ambiguous associations count as installed but get no runtime rules, so no executable
            // is attributed to one of several candidate products.
            if (association.Ambiguous)
            { AddCapability(true, false, true,
                ["STORE_OR_INSTALL_EXPRESSION_IDENTIFIES_MULTIPLE_PRODUCTS"]); continue; }
            // The reviewed definition's executables are reused as given, and the product's own
            // launch and layout checks are skipped.
            if (reviewedById.ContainsKey(association.RecognitionId))
            {
                // A reviewed definition keeps its own executable rules.
                manualIds.Add(new ManualGameInstallation(association.RecognitionId, association.Root));
                if (!reviewedInstallations.TryGetValue(association.RecognitionId, out var reviewedRows))
                    reviewedInstallations[association.RecognitionId] = reviewedRows = [];
                reviewedRows.Add(new GameResolvedInstallation(
                        association.Root,
                            association.Hints.Select(h => new StoreGameIdentity(
                                h.Source, h.SourceId, h.StoreNamespace)).Distinct().ToArray(),
                        reviewedById[association.RecognitionId].Executables));
                evidence.Add("REVIEWED_EXECUTABLE_RULES_PRESERVED");
                AddCapability(true, true, false, []);
                continue;
            }
            // Distinct store identities from all hints merged into this association. They are used
            // for launch conditions and stored with the runtime installation.
            var stores = association.Hints.Select(h =>
                new StoreGameIdentity(h.Source, h.SourceId, h.StoreNamespace)).Distinct().ToArray();

            var selected = new Dictionary<string, GameExecutableRule>(StringComparer.OrdinalIgnoreCase);
            var launchers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var declaredRoles =
                new Dictionary<string, GameProcessRole>(StringComparer.OrdinalIgnoreCase);
            var fallbackNonGameRoles =
                new Dictionary<string, GameProcessRole>(StringComparer.OrdinalIgnoreCase);
            var conflictingRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var localEntries = new List<(string Executable, string Arguments,
                string Proof)>();
            // Package installations start with the generic file walk disabled; only a manifest
            // whose main application resolves to a launcher re-enables it.
            bool allowGenericInventory = !association.Hints.Any(h =>
                h.Source == "Microsoft");
            // Precedence: a conflicting declaration or a shared runtime name gives Auxiliary, then
            // a declared role, then the name-based static RoleOf.
            GameProcessRole RoleOf(string p) => conflictingRoles.Contains(p)
                ? GameProcessRole.Auxiliary
                : Shared.Contains(DiscoveryPath.Name(p)) ? GameProcessRole.Auxiliary :
                declaredRoles.GetValueOrDefault(p, FullCatalogRecognitionResolver.RoleOf(p));
            // GOG non-game task roles only demote a file that would otherwise be gameplay by name
            // and has no declared role. Example: a task declared as an updater for "tool.exe"
            // makes it auxiliary, unless a game task also declared it.
            GameProcessRole EffectiveRoleOf(string path)
            {
                var role = RoleOf(path);
                return role == GameProcessRole.Gameplay &&
                    !declaredRoles.ContainsKey(path) &&
                    fallbackNonGameRoles.TryGetValue(path, out var fallback)
                        ? fallback : role;
            }
            // When two sources declare different roles for one path, the path becomes permanently
            // auxiliary and a gap is recorded, instead of the last declaration winning.
            void SetDeclaredRole(string path, GameProcessRole role)
            {
                // Two different authenticated local facts cannot overwrite one
                // another.
                if (declaredRoles.TryGetValue(path, out var existing) && existing != role)
                {
                    conflictingRoles.Add(path);
                    missing.Add("LOCAL_TASK_ROLE_REQUIRES_PER_PROCESS_CONTEXT");
                    return;
                }
                declaredRoles[path] = role;
            }
            if (association.Hints.Any(h => h.Source == "GOG"))
                foreach (var hint in association.Hints.Where(h =>
                    h.Source == "GOG"))
                {
                    budget.Check();
                    if (string.IsNullOrEmpty(hint.SourceId)) continue;
                    // Only all-digit GOG IDs are accepted, which keeps the sidecar file name free
                    // of separators and other path characters.
                    if (!hint.SourceId.All(char.IsAsciiDigit)) continue;
                    // Exactly one file per confirmed GOG game; unrelated files
                    // cannot influence this installation's resolution.
                    var info = DiscoveryPath.Child(association.Root,
                        "goggame-" + hint.SourceId + ".info");
                    try
                    {
                        if (!Exists(info, false)) continue;
                        var sidecar = GogInstalledTaskReader.Parse(
                            files.ReadText(info, budget), hint.SourceId);
                        foreach (var diagnostic in sidecar.Diagnostics)
                            missing.Add(diagnostic.Code);
                        // The sidecar must name this product, use a supported version and describe
                        // the root product; otherwise no task from it is used.
                        if (!sidecar.MatchesExpectedProductId ||
                            !sidecar.IsSupportedVersion ||
                            sidecar.ProductRelation !=
                                GogProductRelation.RootProduct)
                        { missing.Add("GOG_TASK_PRODUCT_OR_VERSION_NOT_RESOLVED"); continue; }
                        foreach (var task in sidecar.Tasks)
                        {
                            budget.Check();
                            // Only file tasks whose path resolves to an .exe inside the root are
                            // considered.
                            if (task.Kind != GogInstalledTaskKind.FileTask ||
                                task.Path is null ||
                                !TryLaunchPath(association.Root, task.Path, out var path))
                                continue;
                            if (task.Role is GogDeclaredTaskRole.Launcher
                                or GogDeclaredTaskRole.Updater
                                or GogDeclaredTaskRole.Setup
                                or GogDeclaredTaskRole.Auxiliary)
                            {
                                var role = task.Role == GogDeclaredTaskRole.Launcher
                                    ? GameProcessRole.Launcher : GameProcessRole.Auxiliary;
                                // Non-game roles are recorded before the field and platform
                                // checks, so even a task that is skipped below still keeps its
                                // file out of gameplay guessing. Two different non-game roles for
                                // one path fall back to Auxiliary.
                                fallbackNonGameRoles[path] =
                                    fallbackNonGameRoles.TryGetValue(path, out var existing) &&
                                        existing != role
                                            ? GameProcessRole.Auxiliary : role;
                            }
                            // Any diagnostic tied to this task index, or any unparsed field, means
                            // the task's meaning is incomplete, so it declares no role.
                            if (sidecar.Diagnostics.Any(d => d.TaskIndex == task.Index) ||
                                task.UnparsedFields.Length != 0)
                            { missing.Add("GOG_TASK_FIELDS_UNRESOLVED"); continue; }
                            // Example: a task limited to "64" on a 32-bit host is skipped with a
                            // platform gap; so is any task whose bitness list is set while the
                            // host bitness is unknown.
                            if (!task.OsBitness.IsDefaultOrEmpty && (!windowsBitness.HasValue ||
                                task.OsBitness.Any(b => b is not "32" and not "64") ||
                                !task.OsBitness.Contains(windowsBitness.Value.ToString())))
                            { missing.Add("GOG_TASK_PLATFORM_CONDITION_UNRESOLVED"); continue; }
                            // Game tasks become local entries and are still checked by
                            // acceptLocal; launcher tasks only add to the launcher set.
                            if (task.Role != GogDeclaredTaskRole.Unknown)
                            {
                                var role = task.Role switch
                                {
                                    GogDeclaredTaskRole.Game => GameProcessRole.Gameplay,
                                    GogDeclaredTaskRole.Launcher => GameProcessRole.Launcher,
                                    _ => GameProcessRole.Auxiliary
                                };
                                SetDeclaredRole(path, role);
                                if (role == GameProcessRole.Launcher)
                                    launchers.Add(path);
                                if (role == GameProcessRole.Gameplay)
                                    localEntries.Add((task.Path, task.Arguments,
                                        "GOG_INSTALLED_GAME_TASK_AND_CONFIRMED_ROOT"));
                            }
                        }
                    }
                    catch (Exception e) when (InstalledGameDiscovery.Recoverable(e))
                    { budget.Note("GOG_INSTALLED_TASKS_UNREADABLE");
                      missing.Add("GOG_INSTALLED_TASKS_UNREADABLE"); }
                }
            if (association.Hints.Any(h => h.Source == "Microsoft"))
                foreach (var hint in association.Hints.Where(h =>
                    h.Source == "Microsoft"))
                {
                    budget.Check();
                    // The tuple's family/package part is the positive identity
                    // proof.  A root whose manifest names another package is
                    // not this registered installation.
                    if (string.IsNullOrEmpty(hint.PackageFullName))
                    { missing.Add("REGISTERED_PACKAGE_FULL_IDENTITY_REQUIRED"); continue; }
                    var manifestPath = DiscoveryPath.Child(association.Root, "AppxManifest.xml");
                    try
                    {
                        if (!Exists(manifestPath, false))
                        { missing.Add("REGISTERED_PACKAGE_MANIFEST_MISSING"); continue; }
                        var manifest = WindowsAppManifestReader.Parse(
                            files.ReadText(manifestPath, budget));
                        // The manifest must match both the registered family or source ID and the
                        // full package name; a root holding another package produces no entry.
                        if (!manifest.MatchesRegistration(hint.SourceId, hint.PackageFullName))
                        { missing.Add("REGISTERED_PACKAGE_MANIFEST_IDENTITY_CHANGED"); continue; }
                        if (manifest.IsFrameworkOrResource)
                        { missing.Add("PACKAGE_HAS_NO_MAIN_APPLICATION"); continue; }
                        var applications = manifest.Applications
                            .Where(r => !r.HiddenFromAppList).ToArray();
                        // Exactly one application visible in the app list must remain; zero or
                        // several give no entry.
                        if (applications.Length != 1)
                        { missing.Add("MULTIPLE_OR_MISSING_PACKAGE_APPLICATIONS"); continue; }
                        var application = applications[0];
                        // Web/XAML hosts and special console hosts need content
                        // or reviewed host context.  Do not promote them to
                        // gameplay or launch them without that declaration.
                        if (application.Executable is null || application.StartPage is not null ||
                            application.HostId is not null || application.Subsystem == "console")
                        { missing.Add("PACKAGE_APPLICATION_REQUIRES_HOST_OR_CONTENT_CONTEXT"); continue; }
                        // The application executable must resolve to an .exe inside the root;
                        // hidden applications are then declared auxiliary, so their processes are
                        // not named gameplay.
                        if (!TryLaunchPath(association.Root, application.Executable, out var package))
                        { missing.Add("PACKAGE_APPLICATION_PATH_UNRESOLVED"); continue; }
                        // Hidden package applications are declared non-game
                        // roles; do not name their processes as gameplay.
                        foreach (var helper in manifest.Applications.Where(
                            h => h.HiddenFromAppList && h.Executable is not null))
                            if (TryLaunchPath(association.Root,
                                helper.Executable!, out var helperPath))
                                SetDeclaredRole(helperPath, GameProcessRole.Auxiliary);
                        // The generic file walk is allowed only when the visible package
                        // application is a launcher, because the real game binary then lies
                        // elsewhere in the root.
                        allowGenericInventory = RoleOf(package) == GameProcessRole.Launcher;
                        localEntries.Add((application.Executable, application.Parameters,
                            "REGISTERED_PACKAGE_MANIFEST_APPLICATION_AND_ROOT"));
                    }
                    catch (Exception e) when (InstalledGameDiscovery.Recoverable(e))
                    { budget.Note("REGISTERED_PACKAGE_MANIFEST_UNREADABLE");
                      missing.Add("REGISTERED_PACKAGE_MANIFEST_UNREADABLE"); }
                }
            // Catalog launch hints run after the GOG and package steps, so roles declared there
            // already shape the RoleOf checks; unmet conditions add their gap codes to missing.
            foreach (var entry in association.Product.LaunchHints)
            {
                budget.Check();
                if (ConditionsApply(entry.Conditions, stores, windowsBitness, missing))
                    acceptLocal(entry.Executable, entry.Arguments,
                        entry.EvidenceFactId is null
                            ? "CATALOG_LAUNCH_AND_CONFIRMED_ROOT"
                            : "INDEPENDENT_FACT:" + entry.EvidenceFactId);
            }
            // Accepts an entry only if it is not a shared runtime, resolves to an existing .exe
            // inside the root, and has the gameplay role. A launcher entry is remembered as a
            // launcher instead.
            bool acceptLocal(string executable, string arguments, string proof)
            {
                // Example: "bin\java.exe" gives "java.exe", which is rejected before any path
                // resolution.
                string executableName = executable.Replace('\\', '/').Split('/')[^1];
                if (Shared.Contains(executableName))
                {
                    missing.Add("SHARED_RUNTIME_REQUIRES_VERIFIED_PER_PROCESS_ARGUMENT_CONTEXT");
                    return false;
                }
                if (!TryLaunchPath(association.Root, executable, out var path))
                {
                    missing.Add("LAUNCH_PATH_NOT_RESOLVABLE_INSIDE_CONFIRMED_ROOT");
                    return false;
                }
                try
                {
                    if (!Exists(path, false))
                    { missing.Add("DECLARED_LAUNCH_EXECUTABLE_MISSING"); return false; }
                    var role = RoleOf(path);
                    if (role != GameProcessRole.Gameplay)
                    {
                        if (role == GameProcessRole.Launcher) launchers.Add(path);
                        missing.Add("DECLARED_ENTRY_IS_LAUNCHER_OR_HELPER");
                        return false;
                    }
                    SetGameplay(path, proof);
                    return true;
                }
                catch (Exception e) when (InstalledGameDiscovery.Recoverable(e))
                {
                    budget.Note("LAUNCH_EXECUTABLE_UNREADABLE");
                    missing.Add("LAUNCH_EXECUTABLE_UNREADABLE");
                    return false;
                }
            }
            // Store-manifest launch entries follow the catalog hints, and entries from GOG tasks
            // or package manifests come last; accepting the same path twice only replaces its rule
            // and adds evidence.
            foreach (var hint in association.Hints.Where(h =>
                !string.IsNullOrWhiteSpace(h.LaunchExecutable)))
                acceptLocal(hint.LaunchExecutable!, hint.LaunchArguments,
                    "STORE_MANIFEST_LAUNCH_AND_CONFIRMED_ROOT");
            foreach (var (executable, arguments, localProof) in localEntries)
                acceptLocal(executable, arguments, localProof);
            bool enginePackageWrapper = false;
            // Root-level gameplay rules are candidate bootstrap wrappers; a rule path without '/'
            // lies directly in the root.
            var wrapperRoles = selected.Values.Where(r =>
                r.Role == GameProcessRole.Gameplay)
                .Where(r => !r.RelativePath.Contains('/')).ToArray();
            if (wrapperRoles.Length > 0)
            {
                var wrappers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var directory in files.EnumerateNames(association.Root, budget))
                    {
                        budget.Check();
                        if (!DiscoveryPath.Segment(directory)) continue;
                        // RelativePath[..^4] strips ".exe". Example: "Foo.exe" pairs with a root
                        // folder named "Foo".
                        var candidates = wrapperRoles.Where(r =>
                            r.RelativePath[..^4].Equals(directory, StringComparison.OrdinalIgnoreCase)).ToArray();
                        if (candidates.Length == 0) continue;
                        var package = DiscoveryPath.Child(association.Root, directory);
                        // The folder must contain Content/Paks and a Binaries/Win64 or
                        // Binaries/Win32 folder before the wrapper is treated as an engine
                        // bootstrap.
                        if (!Exists(DiscoveryPath.Child(package, "Content/Paks"), true) ||
                            !(Exists(DiscoveryPath.Child(package, "Binaries/Win64"), true) ||
                              Exists(DiscoveryPath.Child(package, "Binaries/Win32"), true)))
                            continue;
                        enginePackageWrapper = true;
                        wrappers.UnionWith(candidates.Select(r => r.RelativePath));
                    }
                }
                catch (Exception e) when (InstalledGameDiscovery.Recoverable(e))
                {
                    budget.Note("ENGINE_LAYOUT_UNREADABLE");
                    missing.Add("ENGINE_LAYOUT_UNREADABLE");
                }
                if (enginePackageWrapper)
                {
                    // A root-level bootstrap beside an Unreal package becomes a
                    // launcher; the single shipping leaf is the gameplay candidate.
                    var inventory = Inventory(association.Root);
                    // Shipping leaves are files that still have a gameplay role and pass the
                    // Unreal layout test anywhere in the root.
                    var shippingLeaves = inventory.Files.Where(p =>
                        EffectiveRoleOf(p) == GameProcessRole.Gameplay && IsUnreal(p, inventory))
                        .ToArray();
                    foreach (var wrapper in wrapperRoles.Where(r => wrappers.Contains(r.RelativePath)))
                    {
                        // Each wrapper's gameplay rule is replaced by a launcher entry, even if no
                        // shipping leaf is then chosen.
                        selected.Remove(wrapper.RelativePath);
                        launchers.Add(DiscoveryPath.Child(
                            association.Root, wrapper.RelativePath));
                    }
                    // Example: root\Foo.exe beside root\Foo\Binaries\Win64\Foo-Win64-Shipping.exe,
                    // with a complete walk, selects only that shipping file as gameplay.
                    if (inventory.Complete && shippingLeaves.Length == 1)
                        SetGameplay(shippingLeaves[0],
                            "DECLARED_BOOTSTRAP_AND_UNREAL_SHIPPING_LAYOUT");
                    else missing.Add(inventory.Complete
                        ? "MULTIPLE_OR_MISSING_UNREAL_GAMEPLAY_LEAVES"
                        : "EXECUTABLE_INVENTORY_INCOMPLETE");
                }
            }
            // The file-walk guess runs only when no rule was selected, no engine wrapper was
            // found, and the generic walk is allowed.
            if (selected.Count == 0 && !enginePackageWrapper && allowGenericInventory)
            {
                var inventory = Inventory(association.Root);
                if (!inventory.Complete) missing.Add("EXECUTABLE_INVENTORY_INCOMPLETE");
                // Eligible files are .exe files that are still gameplay after declared and
                // fallback roles and are not known launchers.
                var eligible = inventory.Files
                    .Where(p => p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                        EffectiveRoleOf(p) == GameProcessRole.Gameplay &&
                        !launchers.Contains(p)).ToArray();
                var engines = eligible.Where(p => IsUnity(p, inventory) || IsUnreal(p, inventory)).ToArray();
                // One engine candidate is chosen only from a complete walk. Several engine
                // candidates are reported even when the walk is incomplete.
                if (inventory.Complete && engines.Length == 1)
                    SetGameplay(engines[0], IsUnity(engines[0], inventory)
                        ? "UNITY_PLAYER_AND_DATA_LAYOUT" : "UNREAL_SHIPPING_AND_CONTENT_LAYOUT");
                else if (engines.Length > 1)
                    missing.Add("MULTIPLE_ENGINE_GAMEPLAY_CANDIDATES");
                // The GUI-image step runs only when no engine candidate exists, so engine
                // ambiguity is never resolved by guessing.
                if (selected.Count == 0 && inventory.Complete && engines.Length == 0)
                {
                    var eligiblePe = eligible.Where(p => Inspect(p).IsWindowsGui).ToArray();
                    // True only if every eligible file was inspected successfully; a null
                    // inspector or an unreadable header makes it false.
                    var verifiedEligible = eligible.All(inspectionCache.ContainsKey);
                    var activeEligible = eligiblePe.Where(observedImages.Contains).ToArray();
                    // A single GUI executable wins first. Otherwise, exactly one GUI executable
                    // also seen running with a main window is chosen.
                    if (verifiedEligible && eligiblePe.Length == 1)
                        SetGameplay(eligiblePe[0], "SINGLE_ELIGIBLE_GUI_IN_CONFIRMED_ROOT");
                    else if (verifiedEligible && activeEligible.Length == 1)
                        SetGameplay(activeEligible[0],
                            "VERIFIED_IMAGE_AND_MAIN_WINDOW_IN_CONFIRMED_ROOT");
                    else if (eligiblePe.Length > 1)
                        missing.Add("MULTIPLE_ELIGIBLE_GUI_EXECUTABLES");
                    else if (eligible.Length > 0)
                        missing.Add(executableInspector is null
                            ? "EXECUTABLE_FORMAT_INSPECTION_UNAVAILABLE"
                            : "NO_ELIGIBLE_GUI_OR_ENGINE_EVIDENCE");
                }
                if (eligible.Length == 0) missing.Add("NO_ELIGIBLE_GAMEPLAY_EXECUTABLE");
                // Once gameplay is chosen from the walk, every other .exe in the root is added
                // with its non-gameplay role, so runtime matching can classify helper processes.
                if (selected.Count > 0)
                    foreach (var path in inventory.Files.Where(p =>
                        p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                        EffectiveRoleOf(p) != GameProcessRole.Gameplay))
                        AddExecutable(path, EffectiveRoleOf(path));
            }
            // Launchers are added unless a rule already exists at that relative path; this keeps a
            // gameplay rule for a path that was also seen as a launcher.
            foreach (var launcher in launchers)
                if (!selected.ContainsKey(Relative(association.Root, launcher)))
                    AddExecutable(launcher, GameProcessRole.Launcher);
            bool RuntimeSupported() => selected.Values
                .Any(r => r.Role == GameProcessRole.Gameplay);
            // Only associations with at least one gameplay rule become runtime installations;
            // rules are sorted by relative path for a stable order.
            if (RuntimeSupported())
            {
                if (!runtimeInstallations.TryGetValue(association.RecognitionId, out var rootDefinitions))
                    runtimeInstallations[association.RecognitionId] = rootDefinitions = [];
                rootDefinitions.Add(new GameResolvedInstallation(
                    association.Root, Array.AsReadOnly(stores),
                    Array.AsReadOnly(selected.Values.OrderBy(rule => rule.RelativePath,
                        StringComparer.Ordinal).ToArray())));
            }
            else missing.UnionWith(association.Product.MissingSignals);
            // The capability is flagged ambiguous whenever any gap code starts with MULTIPLE_.
            AddCapability(true, RuntimeSupported(), missing.Any(m => m.StartsWith("MULTIPLE_", StringComparison.Ordinal)),
                missing);

            // A later call for the same relative path replaces the earlier rule, so the last role
            // assigned wins.
            void AddExecutable(string path, GameProcessRole role)
            {
                var relative = Relative(association.Root, path);
                selected[relative] = new GameExecutableRule(relative,
                    role, false, GameExecutablePathMatch.ExactRelativePath);
            }
            void SetGameplay(string path, string proof)
            {
                AddExecutable(path, GameProcessRole.Gameplay);
                evidence.Add(proof);
            }

            // Evidence and gaps are copied and sorted at call time; evidence added afterwards does
            // not appear in this row.
            void AddCapability(bool installed, bool runtimeSupported, bool ambiguous,
                IEnumerable<string> gaps)
            {
                capabilities.Add(new FullCatalogCapability(association.Product.ProductId,
                    association.RecognitionId, association.Root, installed, runtimeSupported, ambiguous,
                    Array.AsReadOnly(evidence.Order(StringComparer.Ordinal).ToArray()),
                    Array.AsReadOnly(gaps.Distinct(StringComparer.Ordinal).Order(
                        StringComparer.Ordinal).ToArray())));
            }
        }
        }
        catch (OperationCanceledException)
        {
            // The token or budget stops the whole per-association phase; associations not yet
            // checked get no capability row here and are covered by the needs-installation rows
            // below.
            cancelled = true;
            budget.Note("CANCELED");
        }
        // Reviewed definitions keep their rules; they take installations from this call only
        // through ApplyVerifiedInstallations.
        var definitions = reviewed.Select(ApplyVerifiedInstallations).ToList();
        foreach (var (gameId, installations) in runtimeInstallations)
        {
            var rules = installations.SelectMany(i => i.Executables).Distinct().ToArray();
            // The fingerprint lists the roots case-insensitively sorted and upper-cased, joined to
            // each rule's path and role by NUL, with one rule per line. Example: root c:\g with
            // Game.exe as Gameplay gives "C:\G\0Game.exe\0Gameplay".
            var fingerprint = string.Join("\n", installations
                .OrderBy(i => i.Root, StringComparer.OrdinalIgnoreCase).SelectMany(i =>
                    i.Executables.Select(r => i.Root.ToUpperInvariant() + "\0" +
                        r.RelativePath + "\0" + r.Role)));
            definitions.Add(new GameIdentityDefinition(gameId,
                "full-catalog-runtime:" + fingerprint, [], Array.AsReadOnly(rules))
            { ResolvedInstallations = Array.AsReadOnly(installations.ToArray()) });
        }
        // Products already present with any capability row, including missing or ambiguous roots,
        // are excluded here.
        var represented = capabilities.Select(c => c.ProductId)
            .ToHashSet(StringComparer.Ordinal);
        // Every product without a capability row stays representable as a
        // typed needs-installation row.
        foreach (var product in catalog.Products.Where(p =>
            !represented.Contains(p.ProductId)))
            capabilities.Add(new FullCatalogCapability(product.ProductId,
                productIds[product.ProductId], null, false, false, false, [],
                Array.AsReadOnly(product.MissingSignals.Append(
                    cancelled ? "RESOLUTION_CANCELED_BEFORE_INSTALLATION_VERIFICATION"
                        : "CONFIRMED_LOCAL_INSTALLATION_REQUIRED").Distinct(
                    StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray())));
        warnings.UnionWith(budget.Diagnostics);
        // Manual index entries merge reviewed and manual roots with every runtime installation
        // root; Distinct removes repeats.
        var manuals = manualIds.Concat(runtimeInstallations.SelectMany(p =>
            p.Value.Select(i => new ManualGameInstallation(p.Key, i.Root)))).Distinct().ToArray();
        var installationIndex = GameInstallationIndex.Build(definitions, discovery, manuals);
        warnings.UnionWith(installationIndex.Diagnostics);

        // The result is partial if discovery, cancellation, the budget or the index build reports
        // partial; the last two values are the checked root count and the budget's path checks.
        return new FullCatalogResolution(
            Array.AsReadOnly(definitions.ToArray()),
            installationIndex.Index,
            Array.AsReadOnly(capabilities.ToArray()), new ReadOnlyDictionary<string, string>(productIds),
            discovery.Partial || cancelled || budget.Partial ||
                installationIndex.IsPartial,
            cancelled,
            Array.AsReadOnly(warnings.Order(StringComparer.Ordinal).ToArray()),
            checkedRoots.Count, budget.PathChecks);

        Association AddAssociation(FullRecognitionProduct product, string root,
            InstalledGameHint hint, string proof, bool ambiguous)
        {
            // Upper-casing the root merges associations that differ only in letter case, keeping
            // the first casing seen as Root.
            var key = (product.ProductId, root.ToUpperInvariant());
            if (!associations.TryGetValue(key, out var row))
                associations[key] = row = new Association(
                    product, productIds[product.ProductId], root);
            row.Hints.Add(hint); row.Evidence.Add(proof);
            // Ambiguity only accumulates here; only the manual-row branch clears it afterwards.
            row.Ambiguous |= ambiguous;
            return row;
        }

        GameIdentityDefinition ApplyVerifiedInstallations(GameIdentityDefinition definition)
        {
            // Reviewed installations replace a definition's resolved installations only when one
            // of them carries an association from a source other than the four stores or Manual;
            // otherwise the definition is returned unchanged.
            if (!reviewedInstallations.TryGetValue(definition.GameId, out var installations) ||
                !installations.Any(i => i.Associations.Any(s =>
                    s.Source is not ("Steam" or "Epic" or "GOG" or "Microsoft" or "Manual"))))
                return definition;
            return definition with { ResolvedInstallations = installations };
        }
    }

    /// <summary>
    /// A declared null namespace matches any namespace; a declared namespace must equal the actual
    /// one.
    /// </summary>
    private static bool StoreMatches(StoreGameIdentity declared, StoreGameIdentity actual) =>
        declared.Source == actual.Source && declared.SourceId == actual.SourceId &&
        (declared.StoreNamespace is null || declared.StoreNamespace == actual.StoreNamespace);

    /// <summary>
    /// Conditions are alternatives: the first one that applies returns true. An empty list always
    /// applies. Gap codes go to missing only when a set is passed.
    /// </summary>
    internal static bool ConditionsApply(
        IReadOnlyList<FullMatchCondition> conditions, IReadOnlyList<StoreGameIdentity> stores,
        int? windowsBitness, HashSet<string>? missing = null)
    {
        if (conditions.Count == 0) return true;
        foreach (var condition in conditions)
        {
            // Conditions the catalog marks as unsupported never apply and record their reason as a
            // gap.
            if (condition.UnsupportedReason is not null)
            { missing?.Add("UNSUPPORTED_LAUNCH_OR_INSTALL_CONDITION:" + condition.UnsupportedReason); continue; }
            // A condition for another operating system is skipped without a gap, since only
            // Windows entries are resolved.
            if (condition.Os is not null && !condition.Os.Equals("windows", StringComparison.OrdinalIgnoreCase))
                continue;
            if (condition.Bit is not null && condition.Bit != windowsBitness)
            {
                if (windowsBitness is null) missing?.Add("WINDOWS_BITNESS_UNCONFIRMED");
                continue;
            }
            // Example: [{Os "linux"}, {Os "windows", Bit 64, Store "steam"}] applies for a 64-bit
            // host with a Steam identity, because the store comparison ignores case.
            if (condition.Store is null || stores.Any(s => s.Source.Equals(
                condition.Store, StringComparison.OrdinalIgnoreCase))) return true;
        }
        missing?.Add("NO_APPLICABLE_WINDOWS_STORE_LAUNCH_CONDITION");
        return false;
    }

    /// <summary>
    /// Mutable match record collecting every hint and proof code that tied one product to one root.
    /// </summary>
    private sealed class Association(FullRecognitionProduct product,
        string recognitionId, string root)
    {
        public readonly FullRecognitionProduct Product = product;
        public readonly string RecognitionId = recognitionId;
        public readonly string Root = root;
        public readonly List<InstalledGameHint> Hints = [];
        public readonly HashSet<string> Evidence = new(StringComparer.Ordinal);
        /// <summary>
        /// Set when any contributing record matched more than one product or owner.
        /// </summary>
        public bool Ambiguous;
    }

    /// <summary>
    /// Result of walking one root: full paths of files and directories, plus whether every
    /// directory could be listed.
    /// </summary>
    private sealed class Inventory
    {
        public readonly HashSet<string> Files = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Directories = new(StringComparer.OrdinalIgnoreCase);
        public bool Complete = true;
    }

    /// <summary>
    /// Resolves a launch entry inside root. Example: "&lt;base&gt;\bin\game.exe" becomes
    /// "bin/game.exe" under the root. A drive-qualified path must lie within the root, and every
    /// result must end in .exe.
    /// </summary>
    private static bool TryLaunchPath(string root, string executable, out string path)
    {
        path = string.Empty;
        var normalized = executable.Replace('\\', '/');
        if (normalized.StartsWith("<base>/", StringComparison.Ordinal))
            normalized = normalized[7..];
        if (normalized.StartsWith("./", StringComparison.Ordinal))
            normalized = normalized[2..];
        try
        {
            // A second character of ':' marks a drive-qualified path, which is checked for
            // containment instead of being joined to the root.
            if (normalized.Length > 2 && normalized[1] == ':')
            {
                path = DiscoveryPath.Normalize(normalized);
                return DiscoveryPath.Within(root, path) &&
                    path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            }
            path = DiscoveryPath.Child(root, normalized);
            return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// Assumes path starts with root followed by one separator. Example: root "C:\G" and path
    /// "C:\G\bin\x.exe" give "bin/x.exe".
    /// </summary>
    private static string Relative(string root, string path) =>
        path[(root.Length + 1)..].Replace('\\', '/');

    // Launcher/updater helpers outrank a gameplay stem so a Unity-like
    // crash reporter beside a shipping .exe can never become an eligible
    // per-root guess.  Excluded-only leaves are not ordinary gameplay.
    private static GameProcessRole RoleOf(string path)
    {
        // Example: "UnityCrashHandler64.exe" has stem "unitycrashhandler64", giving Auxiliary;
        // "GameLauncher.exe" gives Launcher, because the launcher test runs first.
        var name = DiscoveryPath.Name(path).ToLowerInvariant();
        var stem = name.EndsWith(".exe", StringComparison.Ordinal) ? name[..^4] : name;
        if (Shared.Contains(name) || stem.Contains("launcher", StringComparison.Ordinal))
            return GameProcessRole.Launcher;
        if (stem is "crash" or "reporter" || stem.Contains(
            "crashreport", StringComparison.Ordinal) ||
            stem.Contains("crashsender", StringComparison.Ordinal) ||
            stem.StartsWith("crashhandler", StringComparison.Ordinal) ||
            stem.StartsWith("unitycrashhandler", StringComparison.Ordinal) ||
            stem.StartsWith("crashpad_handler", StringComparison.Ordinal) ||
            stem.EndsWith("_reporter", StringComparison.Ordinal))
            return GameProcessRole.Auxiliary;
        // Installer, redistributable, updater, helper and server names are Excluded. Example:
        // "game_server.exe" and "vcredist_x64.exe" are Excluded.
        if (stem.StartsWith("unins", StringComparison.Ordinal) ||
            stem.Contains("uninstall", StringComparison.Ordinal) ||
            stem is "setup" or "patch"
            or "install" or "updater" or "dxsetup" or "patcher" or "update" or
            "vcredist" or "installscript" or "dxwebsetup" or "beservice" or
            "easyanticheat_setup" or "easyanticheat_eos_setup" ||
            stem.StartsWith("vcredist_", StringComparison.Ordinal) ||
            stem.EndsWith("updater", StringComparison.Ordinal) ||
            stem is "helper" or "qtwebengineprocess" ||
            stem.EndsWith("_helper", StringComparison.Ordinal) ||
            stem.EndsWith("-helper", StringComparison.Ordinal) ||
            stem.Contains("redist", StringComparison.Ordinal) ||
            stem is "server" or "server32" or "server64"
            or "srcds" or "hlds" || stem.EndsWith("dedicatedserver", StringComparison.Ordinal) ||
            stem.EndsWith("_server", StringComparison.Ordinal) ||
            stem.EndsWith("-server", StringComparison.Ordinal) ||
            stem.Contains("-server-", StringComparison.Ordinal))
            return GameProcessRole.Excluded;
        // Any name not caught above is treated as gameplay.
        return GameProcessRole.Gameplay;
    }

    private static bool IsUnity(string path, Inventory inventory)
    {
        // The directory is the text before the last backslash. Example: C:\G\Game.exe needs
        // C:\G\UnityPlayer.dll and a C:\G\Game_Data folder that holds globalgamemanagers or
        // boot.config.
        var directory = path[..path.LastIndexOf('\\')];
        var stem = DiscoveryPath.Name(path)[..^4];
        var data = DiscoveryPath.Child(directory, stem + "_Data");
        return inventory.Files.Contains(DiscoveryPath.Child(directory, "UnityPlayer.dll")) &&
            inventory.Directories.Contains(data) &&
            (inventory.Files.Contains(DiscoveryPath.Child(data, "globalgamemanagers")) ||
             inventory.Files.Contains(DiscoveryPath.Child(data, "boot.config")));
    }

    private static bool IsUnreal(string path, Inventory inventory)
    {
        var normalized = path.Replace('\\', '/');
        // The last "/Binaries/Win" marks the project folder. The path must sit under Win64 or
        // Win32 and end in "-Shipping.exe".
        var marker = normalized.LastIndexOf("/Binaries/Win", StringComparison.OrdinalIgnoreCase);
        if (marker < 0 ||
            (!normalized.Contains("/Binaries/Win64/", StringComparison.OrdinalIgnoreCase) &&
             !normalized.Contains("/Binaries/Win32/", StringComparison.OrdinalIgnoreCase)) ||
            !normalized.EndsWith("-Shipping.exe", StringComparison.OrdinalIgnoreCase))
            return false;
        // Slicing the original path at the marker is valid because replacing backslashes keeps
        // every character position. The project folder must contain Content/Paks.
        var project = path[..marker];
        return inventory.Directories.Contains(DiscoveryPath.Child(project, "Content/Paks"));
    }
}
