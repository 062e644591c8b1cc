/*
 * Launch kinds for client startup, with Unknown as zero, the enum default.
 */
namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public enum ClientStartupLaunchType { Unknown = 0, WI , PN, PNA,MSAM, Outdated};
}
