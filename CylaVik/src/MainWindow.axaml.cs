/*
 * Makes the borderless window movable and closable from its own title bar, then on open ties the
 * model's game start and close events to minimizing and restoring the window, starts the model,
 * and stops it when the window closes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace CylaVik;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The window has no system decorations, so dragging the title bar is the only way to move
        // it.
        TitleBar.PointerPressed += (_, press) => BeginMoveDrag(press);
        Minimize.Click += (_, _) => WindowState = WindowState.Minimized;
        Exit.Click += (_, _) => Close();
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // DataContext must already be a MainModel here; otherwise the cast or the event hookup
        // throws.
        var model = (MainModel)DataContext!;
        model.GameStarted += () => WindowState = WindowState.Minimized;
        model.GameClosed += () => WindowState = WindowState.Normal;
        Closing += (_, _) => model.Stop();

        await model.Start();
    }
}
