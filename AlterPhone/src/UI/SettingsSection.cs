/*
 * Identifiers for the settings sections, plus the three possible answers to an offered update.
 */
using System.Windows.Forms;

namespace AlterPhone.UI;

public enum SettingsSection
{
    Accounts,
    Audio,
    Codecs,
    Network,
    Recording,
    Interface,
    Behavior,
    About,
}

public enum UpdateChoice
{
    Later,
    Skip,
    Install,
}
