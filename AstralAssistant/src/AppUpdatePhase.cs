/*
 * Lists the stages an app update moves through, from checking to finished or failed.
 */
using System.Windows;

namespace AstralAssistant;

public enum AppUpdatePhase
{
    None, Checking, Available, Connecting, Downloading, Verifying, Installing, Ready, Failed
}
