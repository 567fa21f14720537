/*
 * Holds the state of a Blazor backups page as a partial ComponentBase class: the backup list it
 * shows, flags for its modals, path selectors and a four-step add wizard, the option values they
 * edit, and the backup each dialog acts on.
 */
using CloudDriveSrv.Protos;
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;

namespace CloudDriveModern.Pages;

public partial class Backups : ComponentBase, System.IDisposable
{
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    private CloudDriveSrv.Protos.BackupList backupList = new CloudDriveSrv.Protos.BackupList();
    private bool showAddBackupModal = false;
    private bool showBackupSettingsModal = false;
    private bool showRemoveBackupConfirmModal = false;
    private bool showAddBackupWizard = false;
    /// <summary>
    /// Fixes the number of steps in the add wizard at four.
    /// </summary>
    private const int WIZARD_TOTAL_STEPS = 4;
    /// <summary>
    /// The wizard-prefixed options mirror the unprefixed ones below by type and default, keeping
    /// the two sets of values apart.
    /// </summary>
    private CloudDriveSrv.Protos.FileReplaceRule wizardFileReplaceRule = CloudDriveSrv.Protos.FileReplaceRule.Skip;
    private CloudDriveSrv.Protos.FileCompletionRule wizardFileCompletionRule = CloudDriveSrv.Protos.FileCompletionRule.None;
    private bool wizardForceWalkingThroughOnStart = false;
    private long wizardWalkingThroughIntervalSecs = 0;
    private bool wizardIsTimeSchedulesEnabled = false;
    private bool wizardSyncDeleteFromDest = false;
    private bool showSourcePathSelector = false;
    private bool showDestinationPathSelector = false;
    private bool fileSystemWatchEnabled = false;
    private CloudDriveSrv.Protos.FileReplaceRule fileReplaceRule = CloudDriveSrv.Protos.FileReplaceRule.Skip;
    private CloudDriveSrv.Protos.FileCompletionRule fileCompletionRule = CloudDriveSrv.Protos.FileCompletionRule.None;
    private bool forceWalkingThroughOnStart = false;
    private long walkingThroughIntervalSecs = 0;
    private bool isTimeSchedulesEnabled = false;
    private bool syncDeleteFromDest = false;
    private bool showRuleTypeDropdown = false;
    private double fileSizeValue = 0;
    /// <summary>
    /// Each of these three starts null until a backup is picked.
    /// </summary>
    private CloudDriveSrv.Protos.BackupStatus selectedBackupForDestination;
    private CloudDriveSrv.Protos.BackupStatus selectedBackupForSettings;
    private CloudDriveSrv.Protos.BackupStatus selectedBackupForRemoval;
    private bool showAllStatusPanels = false;
    /// <summary>
    /// A System.Threading.Timer runs its callback on a thread-pool thread, not the render thread.
    /// </summary>
    private System.Threading.Timer statusRefreshTimer;
}
