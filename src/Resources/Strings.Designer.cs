namespace GaltaNix.Client.Resources {
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie dann ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GaltaNix.Client.Resources.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
        ///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ActionInstall {
            get {
                return ResourceManager.GetString("ActionInstall", resourceCulture);
            }
        }

        public static string ActionPlay {
            get {
                return ResourceManager.GetString("ActionPlay", resourceCulture);
            }
        }
        
        public static string ActionUpdate {
            get {
                return ResourceManager.GetString("ActionUpdate", resourceCulture);
            }
        }
        
        public static string AppUnexpectedError {
            get {
                return ResourceManager.GetString("AppUnexpectedError", resourceCulture);
            }
        }
        
        public static string CommonCancel {
            get {
                return ResourceManager.GetString("CommonCancel", resourceCulture);
            }
        }
        
        public static string CommonRetry {
            get {
                return ResourceManager.GetString("CommonRetry", resourceCulture);
            }
        }
        
        public static string DetailAdoptInstallation {
            get {
                return ResourceManager.GetString("DetailAdoptInstallation", resourceCulture);
            }
        }
        
        public static string DetailChangeFolder {
            get {
                return ResourceManager.GetString("DetailChangeFolder", resourceCulture);
            }
        }
        
        public static string DetailPlayTime {
            get {
                return ResourceManager.GetString("DetailPlayTime", resourceCulture);
            }
        }

        public static string DetailPlayTimeMinutes {
            get {
                return ResourceManager.GetString("DetailPlayTimeMinutes", resourceCulture);
            }
        }
        
        public static string DetailInstallPath {
            get {
                return ResourceManager.GetString("DetailInstallPath", resourceCulture);
            }
        }
        
        public static string DetailNews {
            get {
                return ResourceManager.GetString("DetailNews", resourceCulture);
            }
        }
        
        public static string DetailNewsOpenFailed {
            get {
                return ResourceManager.GetString("DetailNewsOpenFailed", resourceCulture);
            }
        }
        
        public static string DetailNoNews {
            get {
                return ResourceManager.GetString("DetailNoNews", resourceCulture);
            }
        }
        
        public static string DetailOpenFolder {
            get {
                return ResourceManager.GetString("DetailOpenFolder", resourceCulture);
            }
        }
        
        public static string DetailOptions {
            get {
                return ResourceManager.GetString("DetailOptions", resourceCulture);
            }
        }
        
        public static string DetailPickFolderTitle {
            get {
                return ResourceManager.GetString("DetailPickFolderTitle", resourceCulture);
            }
        }
        
        public static string DetailPlayInstalled {
            get {
                return ResourceManager.GetString("DetailPlayInstalled", resourceCulture);
            }
        }
        
        public static string DetailRemoveFromLauncher {
            get {
                return ResourceManager.GetString("DetailRemoveFromLauncher", resourceCulture);
            }
        }
        
        public static string DetailUninstalling {
            get {
                return ResourceManager.GetString("DetailUninstalling", resourceCulture);
            }
        }
        
        public static string DetailUninstallMenu {
            get {
                return ResourceManager.GetString("DetailUninstallMenu", resourceCulture);
            }
        }
        
        public static string DetailUninstallTitle {
            get {
                return ResourceManager.GetString("DetailUninstallTitle", resourceCulture);
            }
        }
        
        public static string DownloadChecksumMismatch {
            get {
                return ResourceManager.GetString("DownloadChecksumMismatch", resourceCulture);
            }
        }
        
        public static string DownloadConnectionLost {
            get {
                return ResourceManager.GetString("DownloadConnectionLost", resourceCulture);
            }
        }
        
        public static string DownloadDiskFailed {
            get {
                return ResourceManager.GetString("DownloadDiskFailed", resourceCulture);
            }
        }
        
        public static string DownloadDownloading {
            get {
                return ResourceManager.GetString("DownloadDownloading", resourceCulture);
            }
        }
        
        public static string DownloadExtracting {
            get {
                return ResourceManager.GetString("DownloadExtracting", resourceCulture);
            }
        }
        
        public static string DownloadForbidden {
            get {
                return ResourceManager.GetString("DownloadForbidden", resourceCulture);
            }
        }
        
        public static string DownloadInvalidArchive {
            get {
                return ResourceManager.GetString("DownloadInvalidArchive", resourceCulture);
            }
        }
        
        public static string DownloadInvalidResponse {
            get {
                return ResourceManager.GetString("DownloadInvalidResponse", resourceCulture);
            }
        }
        
        public static string DownloadNotConfigured {
            get {
                return ResourceManager.GetString("DownloadNotConfigured", resourceCulture);
            }
        }
        
        public static string DownloadReplacing {
            get {
                return ResourceManager.GetString("DownloadReplacing", resourceCulture);
            }
        }
        
        public static string DownloadServerUnavailable {
            get {
                return ResourceManager.GetString("DownloadServerUnavailable", resourceCulture);
            }
        }
        
        public static string DownloadSignInRequired {
            get {
                return ResourceManager.GetString("DownloadSignInRequired", resourceCulture);
            }
        }
        
        public static string DownloadTierTooLow {
            get {
                return ResourceManager.GetString("DownloadTierTooLow", resourceCulture);
            }
        }
        
        public static string DownloadRightsUnavailable {
            get {
                return ResourceManager.GetString("DownloadRightsUnavailable", resourceCulture);
            }
        }
        
        public static string DownloadTooLarge {
            get {
                return ResourceManager.GetString("DownloadTooLarge", resourceCulture);
            }
        }
        
        public static string DownloadTooManyRequests {
            get {
                return ResourceManager.GetString("DownloadTooManyRequests", resourceCulture);
            }
        }
        
        public static string DownloadTransferDetails {
            get {
                return ResourceManager.GetString("DownloadTransferDetails", resourceCulture);
            }
        }
        
        public static string DownloadUnknownGame {
            get {
                return ResourceManager.GetString("DownloadUnknownGame", resourceCulture);
            }
        }
        
        public static string DownloadVerifying {
            get {
                return ResourceManager.GetString("DownloadVerifying", resourceCulture);
            }
        }
        
        public static string FolderNotFound {
            get {
                return ResourceManager.GetString("FolderNotFound", resourceCulture);
            }
        }
        
        public static string FolderOpenFailed {
            get {
                return ResourceManager.GetString("FolderOpenFailed", resourceCulture);
            }
        }
        
        public static string GameNotFound {
            get {
                return ResourceManager.GetString("GameNotFound", resourceCulture);
            }
        }
        
        public static string GameStartFailed {
            get {
                return ResourceManager.GetString("GameStartFailed", resourceCulture);
            }
        }
        
        public static string InstallNotDownloadable {
            get {
                return ResourceManager.GetString("InstallNotDownloadable", resourceCulture);
            }
        }
        
        public static string InstallNotFoundInFolder {
            get {
                return ResourceManager.GetString("InstallNotFoundInFolder", resourceCulture);
            }
        }
        
        public static string InstallRemoveFailed {
            get {
                return ResourceManager.GetString("InstallRemoveFailed", resourceCulture);
            }
        }
        
        public static string InstallRollbackFailed {
            get {
                return ResourceManager.GetString("InstallRollbackFailed", resourceCulture);
            }
        }
        
        public static string InstallSaveFailed {
            get {
                return ResourceManager.GetString("InstallSaveFailed", resourceCulture);
            }
        }
        
        public static string InstallSwapFailed {
            get {
                return ResourceManager.GetString("InstallSwapFailed", resourceCulture);
            }
        }
        
        public static string LanguageEnglish {
            get {
                return ResourceManager.GetString("LanguageEnglish", resourceCulture);
            }
        }
        
        public static string LanguageGerman {
            get {
                return ResourceManager.GetString("LanguageGerman", resourceCulture);
            }
        }
        
        public static string LanguageMenuHeader {
            get {
                return ResourceManager.GetString("LanguageMenuHeader", resourceCulture);
            }
        }
        
        public static string LanguageSaveFailed {
            get {
                return ResourceManager.GetString("LanguageSaveFailed", resourceCulture);
            }
        }
        
        public static string ThemeMenuHeader {
            get {
                return ResourceManager.GetString("ThemeMenuHeader", resourceCulture);
            }
        }
        
        public static string ThemeSaveFailed {
            get {
                return ResourceManager.GetString("ThemeSaveFailed", resourceCulture);
            }
        }
        
        public static string LanguageSystem {
            get {
                return ResourceManager.GetString("LanguageSystem", resourceCulture);
            }
        }
        
        public static string LibraryAvailableGroup {
            get {
                return ResourceManager.GetString("LibraryAvailableGroup", resourceCulture);
            }
        }
        
        public static string LibraryInstalledGroup {
            get {
                return ResourceManager.GetString("LibraryInstalledGroup", resourceCulture);
            }
        }
        
        public static string LibraryLoadError {
            get {
                return ResourceManager.GetString("LibraryLoadError", resourceCulture);
            }
        }
        
        public static string LibraryLoading {
            get {
                return ResourceManager.GetString("LibraryLoading", resourceCulture);
            }
        }
        
        public static string LibraryNoGames {
            get {
                return ResourceManager.GetString("LibraryNoGames", resourceCulture);
            }
        }
        
        public static string LibraryOfflineBundled {
            get {
                return ResourceManager.GetString("LibraryOfflineBundled", resourceCulture);
            }
        }
        
        public static string LibraryOfflineCached {
            get {
                return ResourceManager.GetString("LibraryOfflineCached", resourceCulture);
            }
        }
        
        public static string LoginPrivacyLink {
            get {
                return ResourceManager.GetString("LoginPrivacyLink", resourceCulture);
            }
        }
        
        public static string LoginPrivacyNotice {
            get {
                return ResourceManager.GetString("LoginPrivacyNotice", resourceCulture);
            }
        }
        
        public static string LoginPrivacyNoticeEnd {
            get {
                return ResourceManager.GetString("LoginPrivacyNoticeEnd", resourceCulture);
            }
        }
        
        public static string LoginPrivacyOpenFailed {
            get {
                return ResourceManager.GetString("LoginPrivacyOpenFailed", resourceCulture);
            }
        }
        
        public static string LoginPrivacyUrl {
            get {
                return ResourceManager.GetString("LoginPrivacyUrl", resourceCulture);
            }
        }
        
        public static string LoginPrompt {
            get {
                return ResourceManager.GetString("LoginPrompt", resourceCulture);
            }
        }
        
        public static string LoginProviderButton {
            get {
                return ResourceManager.GetString("LoginProviderButton", resourceCulture);
            }
        }
        
        public static string LoginProviderVia {
            get {
                return ResourceManager.GetString("LoginProviderVia", resourceCulture);
            }
        }
        
        public static string LoginRestoring {
            get {
                return ResourceManager.GetString("LoginRestoring", resourceCulture);
            }
        }
        
        public static string PatchNoteMeta {
            get {
                return ResourceManager.GetString("PatchNoteMeta", resourceCulture);
            }
        }
        
        public static string ProgressInstalling {
            get {
                return ResourceManager.GetString("ProgressInstalling", resourceCulture);
            }
        }
        
        public static string ProgressRunning {
            get {
                return ResourceManager.GetString("ProgressRunning", resourceCulture);
            }
        }
        
        public static string ProgressUpdating {
            get {
                return ResourceManager.GetString("ProgressUpdating", resourceCulture);
            }
        }
        
        public static string ReloadMenuHeader {
            get {
                return ResourceManager.GetString("ReloadMenuHeader", resourceCulture);
            }
        }
        
        public static string ReloadMenuToolTip {
            get {
                return ResourceManager.GetString("ReloadMenuToolTip", resourceCulture);
            }
        }
        
        public static string SettingsMenuToolTip {
            get {
                return ResourceManager.GetString("SettingsMenuToolTip", resourceCulture);
            }
        }
        
        public static string SidebarSignOut {
            get {
                return ResourceManager.GetString("SidebarSignOut", resourceCulture);
            }
        }
        
        public static string SignInBrowserFailed {
            get {
                return ResourceManager.GetString("SignInBrowserFailed", resourceCulture);
            }
        }
        
        public static string SignInCancelled {
            get {
                return ResourceManager.GetString("SignInCancelled", resourceCulture);
            }
        }
        
        public static string SignInDenied {
            get {
                return ResourceManager.GetString("SignInDenied", resourceCulture);
            }
        }
        
        public static string SignInFailed {
            get {
                return ResourceManager.GetString("SignInFailed", resourceCulture);
            }
        }
        
        public static string SignInNotAvailable {
            get {
                return ResourceManager.GetString("SignInNotAvailable", resourceCulture);
            }
        }
        
        public static string SignInNotConfigured {
            get {
                return ResourceManager.GetString("SignInNotConfigured", resourceCulture);
            }
        }
        
        public static string SignInPageFailure {
            get {
                return ResourceManager.GetString("SignInPageFailure", resourceCulture);
            }
        }
        
        public static string SignInPageNotFound {
            get {
                return ResourceManager.GetString("SignInPageNotFound", resourceCulture);
            }
        }
        
        public static string SignInPageSuccess {
            get {
                return ResourceManager.GetString("SignInPageSuccess", resourceCulture);
            }
        }
        
        public static string SignInPageUnexpected {
            get {
                return ResourceManager.GetString("SignInPageUnexpected", resourceCulture);
            }
        }
        
        public static string SignInPortInUse {
            get {
                return ResourceManager.GetString("SignInPortInUse", resourceCulture);
            }
        }
        
        public static string SignInServerUnreachable {
            get {
                return ResourceManager.GetString("SignInServerUnreachable", resourceCulture);
            }
        }
        
        public static string SignInTimedOut {
            get {
                return ResourceManager.GetString("SignInTimedOut", resourceCulture);
            }
        }
        
        public static string StateComingSoon {
            get {
                return ResourceManager.GetString("StateComingSoon", resourceCulture);
            }
        }
        
        public static string StateNotInstalled {
            get {
                return ResourceManager.GetString("StateNotInstalled", resourceCulture);
            }
        }
        
        public static string StateReady {
            get {
                return ResourceManager.GetString("StateReady", resourceCulture);
            }
        }
        
        public static string StateUpdateAvailable {
            get {
                return ResourceManager.GetString("StateUpdateAvailable", resourceCulture);
            }
        }
        
        public static string UninstallNoteSavesKept {
            get {
                return ResourceManager.GetString("UninstallNoteSavesKept", resourceCulture);
            }
        }
        
        public static string UninstallNotFound {
            get {
                return ResourceManager.GetString("UninstallNotFound", resourceCulture);
            }
        }
        
        public static string UninstallPartial {
            get {
                return ResourceManager.GetString("UninstallPartial", resourceCulture);
            }
        }
        
        public static string UninstallQuestion {
            get {
                return ResourceManager.GetString("UninstallQuestion", resourceCulture);
            }
        }
        
        public static string UninstallRunning {
            get {
                return ResourceManager.GetString("UninstallRunning", resourceCulture);
            }
        }
        
        public static string UninstallUnsafeFolder {
            get {
                return ResourceManager.GetString("UninstallUnsafeFolder", resourceCulture);
            }
        }
        
        public static string VersionAvailable {
            get {
                return ResourceManager.GetString("VersionAvailable", resourceCulture);
            }
        }
        
        public static string VersionInstalled {
            get {
                return ResourceManager.GetString("VersionInstalled", resourceCulture);
            }
        }
        
        public static string VersionNone {
            get {
                return ResourceManager.GetString("VersionNone", resourceCulture);
            }
        }
        
        public static string VersionUnknown {
            get {
                return ResourceManager.GetString("VersionUnknown", resourceCulture);
            }
        }
        
        public static string VersionUpdate {
            get {
                return ResourceManager.GetString("VersionUpdate", resourceCulture);
            }
        }

        public static string UpdateDialogTitle {
            get {
                return ResourceManager.GetString("UpdateDialogTitle", resourceCulture);
            }
        }

        public static string UpdateDialogMessage {
            get {
                return ResourceManager.GetString("UpdateDialogMessage", resourceCulture);
            }
        }

        public static string UpdateOutdatedHint {
            get {
                return ResourceManager.GetString("UpdateOutdatedHint", resourceCulture);
            }
        }

        public static string UpdateNow {
            get {
                return ResourceManager.GetString("UpdateNow", resourceCulture);
            }
        }

        public static string UpdateDownloading {
            get {
                return ResourceManager.GetString("UpdateDownloading", resourceCulture);
            }
        }

        public static string UpdateStartingInstaller {
            get {
                return ResourceManager.GetString("UpdateStartingInstaller", resourceCulture);
            }
        }

        public static string UpdateChecksumMismatch {
            get {
                return ResourceManager.GetString("UpdateChecksumMismatch", resourceCulture);
            }
        }

        public static string UpdateSignatureInvalid {
            get {
                return ResourceManager.GetString("UpdateSignatureInvalid", resourceCulture);
            }
        }

        public static string UpdateStartFailed {
            get {
                return ResourceManager.GetString("UpdateStartFailed", resourceCulture);
            }
        }

        public static string DetailLauncherOutdated {
            get {
                return ResourceManager.GetString("DetailLauncherOutdated", resourceCulture);
            }
        }

        public static string InfoMenuHeader {
            get {
                return ResourceManager.GetString("InfoMenuHeader", resourceCulture);
            }
        }

        public static string InfoTitle {
            get {
                return ResourceManager.GetString("InfoTitle", resourceCulture);
            }
        }

        public static string InfoMessage {
            get {
                return ResourceManager.GetString("InfoMessage", resourceCulture);
            }
        }

        public static string UpdateCheckMenuHeader {
            get {
                return ResourceManager.GetString("UpdateCheckMenuHeader", resourceCulture);
            }
        }

        public static string UpdateCheckTitle {
            get {
                return ResourceManager.GetString("UpdateCheckTitle", resourceCulture);
            }
        }

        public static string UpdateCheckCurrent {
            get {
                return ResourceManager.GetString("UpdateCheckCurrent", resourceCulture);
            }
        }

        public static string UpdateCheckFailed {
            get {
                return ResourceManager.GetString("UpdateCheckFailed", resourceCulture);
            }
        }

        public static string DialogOk {
            get {
                return ResourceManager.GetString("DialogOk", resourceCulture);
            }
        }

        public static string UpdateDialogInstall {
            get {
                return ResourceManager.GetString("UpdateDialogInstall", resourceCulture);
            }
        }

        public static string UpdateDialogLater {
            get {
                return ResourceManager.GetString("UpdateDialogLater", resourceCulture);
            }
        }

        public static string DialogYes {
            get {
                return ResourceManager.GetString("DialogYes", resourceCulture);
            }
        }

        public static string DialogNo {
            get {
                return ResourceManager.GetString("DialogNo", resourceCulture);
            }
        }

        public static string HeaderWebsiteToolTip {
            get {
                return ResourceManager.GetString("HeaderWebsiteToolTip", resourceCulture);
            }
        }

        public static string HeaderWebsiteOpenFailed {
            get {
                return ResourceManager.GetString("HeaderWebsiteOpenFailed", resourceCulture);
            }
        }

        public static string UsageMenuHeader {
            get {
                return ResourceManager.GetString("UsageMenuHeader", resourceCulture);
            }
        }

        public static string UsageMenuToolTip {
            get {
                return ResourceManager.GetString("UsageMenuToolTip", resourceCulture);
            }
        }

        public static string UsageSaveFailed {
            get {
                return ResourceManager.GetString("UsageSaveFailed", resourceCulture);
            }
        }

        public static string InstallFolderMenuHeader {
            get {
                return ResourceManager.GetString("InstallFolderMenuHeader", resourceCulture);
            }
        }

        public static string InstallFolderResetMenuHeader {
            get {
                return ResourceManager.GetString("InstallFolderResetMenuHeader", resourceCulture);
            }
        }

        public static string InstallFolderPickTitle {
            get {
                return ResourceManager.GetString("InstallFolderPickTitle", resourceCulture);
            }
        }

        public static string InstallFolderUnsafe {
            get {
                return ResourceManager.GetString("InstallFolderUnsafe", resourceCulture);
            }
        }

        public static string InstallFolderNotWritable {
            get {
                return ResourceManager.GetString("InstallFolderNotWritable", resourceCulture);
            }
        }

        public static string InstallFolderSaveFailed {
            get {
                return ResourceManager.GetString("InstallFolderSaveFailed", resourceCulture);
            }
        }

        public static string DetailMoveGame {
            get {
                return ResourceManager.GetString("DetailMoveGame", resourceCulture);
            }
        }

        public static string DetailMovePickTitle {
            get {
                return ResourceManager.GetString("DetailMovePickTitle", resourceCulture);
            }
        }

        public static string DetailMoving {
            get {
                return ResourceManager.GetString("DetailMoving", resourceCulture);
            }
        }

        public static string MoveCopying {
            get {
                return ResourceManager.GetString("MoveCopying", resourceCulture);
            }
        }

        public static string MoveSameFolder {
            get {
                return ResourceManager.GetString("MoveSameFolder", resourceCulture);
            }
        }

        public static string MoveTargetNotEmpty {
            get {
                return ResourceManager.GetString("MoveTargetNotEmpty", resourceCulture);
            }
        }

        public static string MoveLinksUnsupported {
            get {
                return ResourceManager.GetString("MoveLinksUnsupported", resourceCulture);
            }
        }

        public static string MoveNotEnoughSpace {
            get {
                return ResourceManager.GetString("MoveNotEnoughSpace", resourceCulture);
            }
        }

        public static string MoveFailed {
            get {
                return ResourceManager.GetString("MoveFailed", resourceCulture);
            }
        }

        public static string MovePartial {
            get {
                return ResourceManager.GetString("MovePartial", resourceCulture);
            }
        }

        public static string InstallFolderCurrent {
            get {
                return ResourceManager.GetString("InstallFolderCurrent", resourceCulture);
            }
        }

        public static string InstallFolderMenuToolTip {
            get {
                return ResourceManager.GetString("InstallFolderMenuToolTip", resourceCulture);
            }
        }

        public static string DetailMoveTitle {
            get {
                return ResourceManager.GetString("DetailMoveTitle", resourceCulture);
            }
        }

        public static string DetailMoveQuestion {
            get {
                return ResourceManager.GetString("DetailMoveQuestion", resourceCulture);
            }
        }

        public static string InstallFolderUnreachable {
            get {
                return ResourceManager.GetString("InstallFolderUnreachable", resourceCulture);
            }
        }

        public static string MoveCleaningUp {
            get {
                return ResourceManager.GetString("MoveCleaningUp", resourceCulture);
            }
        }

        public static string MoveRollbackLeftovers {
            get {
                return ResourceManager.GetString("MoveRollbackLeftovers", resourceCulture);
            }
        }

        public static string AccountLinkNotConfigured {
            get {
                return ResourceManager.GetString("AccountLinkNotConfigured", resourceCulture);
            }
        }

        public static string AccountLinkNotAvailable {
            get {
                return ResourceManager.GetString("AccountLinkNotAvailable", resourceCulture);
            }
        }

        public static string AccountLinkSignInRequired {
            get {
                return ResourceManager.GetString("AccountLinkSignInRequired", resourceCulture);
            }
        }

        public static string AccountLinkSameAccount {
            get {
                return ResourceManager.GetString("AccountLinkSameAccount", resourceCulture);
            }
        }

        public static string AccountLinkUnknownAccount {
            get {
                return ResourceManager.GetString("AccountLinkUnknownAccount", resourceCulture);
            }
        }

        public static string AccountLinkTooManyRequests {
            get {
                return ResourceManager.GetString("AccountLinkTooManyRequests", resourceCulture);
            }
        }

        public static string AccountLinkServerUnavailable {
            get {
                return ResourceManager.GetString("AccountLinkServerUnavailable", resourceCulture);
            }
        }

        public static string AccountLinkInvalidResponse {
            get {
                return ResourceManager.GetString("AccountLinkInvalidResponse", resourceCulture);
            }
        }

        public static string AccountLinkFailed {
            get {
                return ResourceManager.GetString("AccountLinkFailed", resourceCulture);
            }
        }

        public static string AccountLinkTokenRejected {
            get {
                return ResourceManager.GetString("AccountLinkTokenRejected", resourceCulture);
            }
        }

        public static string ProfileLinkProvider {
            get {
                return ResourceManager.GetString("ProfileLinkProvider", resourceCulture);
            }
        }

        public static string ProfileLinked {
            get {
                return ResourceManager.GetString("ProfileLinked", resourceCulture);
            }
        }

        public static string ProfileAlreadyLinked {
            get {
                return ResourceManager.GetString("ProfileAlreadyLinked", resourceCulture);
            }
        }

        public static string ProfileMerged {
            get {
                return ResourceManager.GetString("ProfileMerged", resourceCulture);
            }
        }

        public static string ProfileMergeTitle {
            get {
                return ResourceManager.GetString("ProfileMergeTitle", resourceCulture);
            }
        }

        public static string ProfileMergeMessage {
            get {
                return ResourceManager.GetString("ProfileMergeMessage", resourceCulture);
            }
        }

        public static string ProfileMergeConfirm {
            get {
                return ResourceManager.GetString("ProfileMergeConfirm", resourceCulture);
            }
        }

        public static string ProfileMergeCancel {
            get {
                return ResourceManager.GetString("ProfileMergeCancel", resourceCulture);
            }
        }

        public static string ProfileLinkWaiting {
            get {
                return ResourceManager.GetString("ProfileLinkWaiting", resourceCulture);
            }
        }

        public static string ProfileProviderLinked {
            get {
                return ResourceManager.GetString("ProfileProviderLinked", resourceCulture);
            }
        }

        public static string InviteLabel {
            get {
                return ResourceManager.GetString("InviteLabel", resourceCulture);
            }
        }

        public static string InviteRedeemButton {
            get {
                return ResourceManager.GetString("InviteRedeemButton", resourceCulture);
            }
        }

        public static string InviteRedeemed {
            get {
                return ResourceManager.GetString("InviteRedeemed", resourceCulture);
            }
        }

        public static string InviteUnknown {
            get {
                return ResourceManager.GetString("InviteUnknown", resourceCulture);
            }
        }

        public static string InviteAlreadyRedeemed {
            get {
                return ResourceManager.GetString("InviteAlreadyRedeemed", resourceCulture);
            }
        }

        public static string InviteAlreadyEntitled {
            get {
                return ResourceManager.GetString("InviteAlreadyEntitled", resourceCulture);
            }
        }

        public static string InviteRevoked {
            get {
                return ResourceManager.GetString("InviteRevoked", resourceCulture);
            }
        }

        public static string InviteExpired {
            get {
                return ResourceManager.GetString("InviteExpired", resourceCulture);
            }
        }

        public static string InviteInvalidCode {
            get {
                return ResourceManager.GetString("InviteInvalidCode", resourceCulture);
            }
        }

        public static string InviteRateLimited {
            get {
                return ResourceManager.GetString("InviteRateLimited", resourceCulture);
            }
        }

        public static string InviteNetworkError {
            get {
                return ResourceManager.GetString("InviteNetworkError", resourceCulture);
            }
        }

        public static string InviteSignedOut {
            get {
                return ResourceManager.GetString("InviteSignedOut", resourceCulture);
            }
        }

        public static string InviteFailed {
            get {
                return ResourceManager.GetString("InviteFailed", resourceCulture);
            }
        }

        public static string ProfileShortCode {
            get {
                return ResourceManager.GetString("ProfileShortCode", resourceCulture);
            }
        }

        public static string ProfileShortCodeCopy {
            get {
                return ResourceManager.GetString("ProfileShortCodeCopy", resourceCulture);
            }
        }

        public static string ProfileShortCodeCopied {
            get {
                return ResourceManager.GetString("ProfileShortCodeCopied", resourceCulture);
            }
        }

        public static string ProfileShortCodeCopyFailed {
            get {
                return ResourceManager.GetString("ProfileShortCodeCopyFailed", resourceCulture);
            }
        }

        public static string AccountsMenuHeader {
            get {
                return ResourceManager.GetString("AccountsMenuHeader", resourceCulture);
            }
        }

        public static string AccountsDialogTitle {
            get {
                return ResourceManager.GetString("AccountsDialogTitle", resourceCulture);
            }
        }

        public static string LibraryLockedGroup {
            get {
                return ResourceManager.GetString("LibraryLockedGroup", resourceCulture);
            }
        }

        public static string StateLocked {
            get {
                return ResourceManager.GetString("StateLocked", resourceCulture);
            }
        }

        public static string StateNoExperimental {
            get {
                return ResourceManager.GetString("StateNoExperimental", resourceCulture);
            }
        }

        public static string AccountsDialogClose {
            get {
                return ResourceManager.GetString("AccountsDialogClose", resourceCulture);
            }
        }

        public static string AccessRequestButton {
            get {
                return ResourceManager.GetString("AccessRequestButton", resourceCulture);
            }
        }

        public static string AccessRequestGameLabel {
            get {
                return ResourceManager.GetString("AccessRequestGameLabel", resourceCulture);
            }
        }

        public static string AccessRequestNameLabel {
            get {
                return ResourceManager.GetString("AccessRequestNameLabel", resourceCulture);
            }
        }

        public static string AccessRequestHint {
            get {
                return ResourceManager.GetString("AccessRequestHint", resourceCulture);
            }
        }

        public static string AccessRequestSend {
            get {
                return ResourceManager.GetString("AccessRequestSend", resourceCulture);
            }
        }

        public static string AccessRequestLoading {
            get {
                return ResourceManager.GetString("AccessRequestLoading", resourceCulture);
            }
        }

        public static string AccessRequestNone {
            get {
                return ResourceManager.GetString("AccessRequestNone", resourceCulture);
            }
        }

        public static string AccessRequestLoadFailed {
            get {
                return ResourceManager.GetString("AccessRequestLoadFailed", resourceCulture);
            }
        }

        public static string AccessRequestRequested {
            get {
                return ResourceManager.GetString("AccessRequestRequested", resourceCulture);
            }
        }

        public static string AccessRequestAlreadyOpen {
            get {
                return ResourceManager.GetString("AccessRequestAlreadyOpen", resourceCulture);
            }
        }

        public static string AccessRequestAlreadyEntitled {
            get {
                return ResourceManager.GetString("AccessRequestAlreadyEntitled", resourceCulture);
            }
        }

        public static string AccessRequestRecentlyDenied {
            get {
                return ResourceManager.GetString("AccessRequestRecentlyDenied", resourceCulture);
            }
        }

        public static string AccessRequestInvalidName {
            get {
                return ResourceManager.GetString("AccessRequestInvalidName", resourceCulture);
            }
        }

        public static string AccessRequestInvalidGame {
            get {
                return ResourceManager.GetString("AccessRequestInvalidGame", resourceCulture);
            }
        }

        public static string AccessRequestRateLimited {
            get {
                return ResourceManager.GetString("AccessRequestRateLimited", resourceCulture);
            }
        }

        public static string AccessRequestNetworkError {
            get {
                return ResourceManager.GetString("AccessRequestNetworkError", resourceCulture);
            }
        }

        public static string AccessRequestSignedOut {
            get {
                return ResourceManager.GetString("AccessRequestSignedOut", resourceCulture);
            }
        }

        public static string AccessRequestFailed {
            get {
                return ResourceManager.GetString("AccessRequestFailed", resourceCulture);
            }
        }
    }
}
