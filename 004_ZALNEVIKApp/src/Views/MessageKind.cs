/*
 * Lists the kinds of message window the views can show.
 */
using ZALNEVIK.Core.I18n;
using ZALNEVIK.App.Services;
using System.Windows;
using System.Windows.Controls;

namespace ZALNEVIK.App.Views;

public enum MessageKind { Info, Warning, Error, Question, Donate }
