/*
 * Holds warning text, optionally with a fix label and command.
 */
using CommunityToolkit.Mvvm.Input;

namespace ZALNEVIK.App.ViewModels;

public sealed record TimelineWarning(string Text, string FixText = null, IRelayCommand Fix = null);
