namespace EvsaLin;

/// <summary>
/// What is specific to one platform about updating itself, behind the application's own code in
/// <see cref="Updater"/>.
///
/// The flow the updater runs is the same everywhere and is not here: download update.json
/// and update.json.sig, check the signature, check the installer's SHA-256 and length against that
/// signed document, download, run. What an installer does once it has the file cannot be shared.
/// </summary>
internal interface IUpdateInstaller
{
    /// <summary>The manifest's section for this platform.</summary>
    string PlatformKey { get; }

    /// <summary>Why this installation cannot be replaced, or null when it can.</summary>
    string? CannotInstallReason();

    /// <summary>
    /// Replace this installation with the build in <paramref name="verifiedFile"/>. True once the new copy
    /// is on its way — <see cref="Updater"/> then quits the app — false when nothing was installed, in
    /// which case the app keeps running.
    ///
    /// This only ever receives a file whose SHA-256 and length have already been checked against the
    /// signed manifest.
    /// </summary>
    bool Launch(string verifiedFile);
}
