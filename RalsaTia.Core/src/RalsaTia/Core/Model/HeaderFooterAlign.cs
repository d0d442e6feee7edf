/*
 * Chooses left, centred or right placement for header and footer text.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalsaTia.Core.Model;

public enum HeaderFooterAlign { Left, Center, Right }
