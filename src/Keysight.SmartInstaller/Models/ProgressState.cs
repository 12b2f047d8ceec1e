/*
 * Outcome of a running operation: still running, succeeded or failed.
 */
namespace Keysight.SmartInstaller.Models;

public enum ProgressState
{
    Running,
    Success,
    Failed
}
