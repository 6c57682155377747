using System;
using System.Collections.Generic;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using BuildingDesign.CAD.Properties;

namespace BuildingDesign.CAD;

/// <summary>
/// Single process-wide hub that owns at most one attached CAD interop at a time; Init must run
/// before Instance is read, otherwise Instance returns null.
/// </summary>
public class CADProvider
{
    /// <summary>
    /// Event triggered after the CAD interop has been successfully attached.
    /// </summary>
    public event EventHandler? Attached;

    /// <summary>
    /// Handle returned by TryAttach; disposing it detaches the provider once, and later Dispose
    /// calls do nothing because the reference is cleared.
    /// </summary>
    private class Disposable : IDisposable
    {
        private CADProvider? _provider;

        public Disposable(CADProvider provider)
        {
            ValidationHelper.ValidateNonNullArgument(provider, nameof(provider));
            _provider = provider;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (_provider == null)
                return;
            _provider.Detach();
            _provider = null;
        }
    }

    private ICADInterop? _activeInterop;

    private static CADProvider? _instance;

    public static CADProvider Instance => _instance!;

    /// <summary>
    /// Initialises the CAD provider.
    /// </summary>
    public static void Init()
    {
        // Re-initialising detaches any interop still held by the previous instance so its document
        // is closed before the instance is replaced.
        if (_instance != null)
        {
            _instance.Detach();
        }

        _instance = new CADProvider();
        _instance.AvailableInterops = [];
    }

    /// <summary>
    /// List of the available CAD interops.
    /// </summary>
    public IList<ICADInterop> AvailableInterops { get; private set; }

    /// <summary>
    /// Currently active CAD interop.
    /// </summary>
    public ICADInterop? ActiveInterop => _activeInterop;

    /// <summary>
    /// True if a CAD interop is currently active.
    /// </summary>
    public bool IsActive => _activeInterop != null;

    /// <summary>
    /// Attempts to find a possible CAD interop iterating the <see cref="AvailableInterops"/>, then attaching the currently created
    /// CAD interop via <see cref="ICADInterop.TryAttach"/>. The provider is left unaltered if the method fails.
    /// While an interop is active, further calls to this method silently return "false" without attaching a new interop.
    /// When a CAD interop is specified, only that one is tried.
    /// </summary>
    /// <param name="disposable">
    /// Disposable object that is used to call <see cref="Detach"/>.
    /// It is also used to close the active interop.
    /// </param>
    /// <param name="showMessage">
    /// True to display a message when no possible CAD interop is found.
    /// </param>
    /// <param name="interop">
    /// CAD interop specified to be attached.
    /// </param>
    /// <returns>
    /// True if the CAD interop could be successfully attached, false otherwise.
    /// </returns>
    public bool TryAttach(out IDisposable? disposable, bool showMessage = true, ICADInterop? interop = null)
    {
        // Only one interop may be attached; the caller must dispose the existing handle before
        // another attach can succeed.
        if (IsActive)
        {
            disposable = null;
            return false;
        }

        // The message filter is registered before any attach attempt and revoked on every failure
        // path, so it stays registered only while an interop is active.
        MessageFilter.Register();

        if (interop == null)
        {
            // Interops are tried in list order and the first one that attaches wins.
            for (int i = 0; i < AvailableInterops.Count; i++)
            {
                interop = AvailableInterops[i];
                if (interop.TryAttach())
                {
                    _activeInterop = interop;
                    // The interop that attached is moved to the front so the next attach tries it
                    // first; with [A, B, C] and B attaching, the list becomes [B, A, C].
                    if (i != 0)
                    {
                        LorsaRa.Common.Collections.Helper.Swap(AvailableInterops, i, 0);
                    }

                    disposable = new Disposable(this);

                    // Raised only after the active interop and the handle are set, so handlers can
                    // already use ActiveInterop.
                    Attached?.Invoke(this, EventArgs.Empty);

                    return true;
                }
            }
        }
        else if (interop.TryAttach())
        {
            _activeInterop = interop;

            disposable = new Disposable(this);

            Attached?.Invoke(this, EventArgs.Empty);

            return true;
        }

        // Reached when nothing attached, including an explicitly passed interop that failed or an
        // empty AvailableInterops list.
        if (showMessage)
        {
            NavigationService.Current.ShowMessageBox(Resources.CADisNotOpen, ApplicationInfo.Instance.Name, BradazaMessageBoxButton.OK, BradazaMessageBoxImage.Error, BradazaMessageBoxResult.None);
        }

        MessageFilter.Revoke();

        disposable = null;

        return false;
    }

    /// <summary>
    /// Detaches the current CAD interop if one is actually attached.
    /// </summary>
    public void Detach()
    {
        if (IsActive)
        {
            // Revoked before the interop detaches, mirroring the registration done in TryAttach.
            MessageFilter.Revoke();
            _activeInterop!.Detach();
            _activeInterop = null;
        }
    }
}
