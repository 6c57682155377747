/*
 * Connects to a CAD application through late-bound dynamic objects, derives scale and a UCS
 * transformation from the drawing, and restores the saved layer and colour state on detach.
 * TryAttach calls the subclass Attach, requires App, Document and Utility to be non-null, then
 * runs OnAttached. Any failure in that chain falls back to Detach, which restores state before the
 * subclass DoDetach.
 */
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using System;
using System.Linq;
using System.Windows;

namespace BuildingDesign.CAD
{
    public abstract partial class CADInteropBase : ICADInterop
    {
        public const string TmpLayerName = "BuildingDesignTempLayer";
        private bool _fixWasApplied = false;
        /// <summary>
        /// Null until UCSTransformation is first read; the computed matrix is then reused on later
        /// reads.
        /// </summary>
        private MatrixD3? _ucsTransformation = null;
        private string _name;
        private CADUnits _insUnits;
        private int _selectCount;

        protected CADInteropBase(string name)
        {
            // A null or empty name is rejected here, so Name is never empty.
            ValidationHelper.ValidateNonNullOrEmptyArgument(name, nameof(name));
            _name = name;
        }

        public double DimensionScale => Helper.UnitRatio(_insUnits);

        public double DwgScale => Helper.GetDwgScaleForRatio(this, _fenretorCADScale);

        public int SelectCount { get => _selectCount; set => _selectCount = value; }

        public string CreateInfoText()
        {
            try
            {
               // If reading the document name or unit shortcut throws, callers get null rather
               // than an exception.
               return String.Format("CAD: {0} [{1}]", this.Document.Name, this.GetUnitShortcut());
            }
            catch
            {
                return null;
            }
        }

        public string Name => _name;

        public MatrixD3 UCSTransformation
        {
            get
            {
                if (!_ucsTransformation.HasValue)
                {
                    dynamic ucsOrg;
                    dynamic ucsXDir;
                    dynamic ucsYDir;
                    try
                    {
                        // Origin and X/Y axis directions of the current UCS are read from CAD
                        // system variables.
                        ucsOrg = GetVariable("UCSORG");
                        ucsXDir = GetVariable("UCSXDIR");
                        ucsYDir = GetVariable("UCSYDIR");
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.AddException(ex);
                        // On failure, the identity UCS is used instead: origin (0,0,0), X (1,0,0)
                        // and Y (0,1,0), so a matrix is still built.
                        ucsOrg = new double[3];
                        ucsXDir = new double[] { 1, 0, 0 };
                        ucsYDir = new double[] { 0, 1, 0 };
                    }

                    // The axes are combined with DimensionScale, so drawing units feed into the
                    // cached matrix.
                    _ucsTransformation = Helper.CreateUCSTransformation(ucsOrg, ucsXDir, ucsYDir, DimensionScale);
                }
                return _ucsTransformation.Value;
            }
        }

        public bool TryAttach()
        {
            bool success = false;
            try
            {
                success = Attach();
                if (success)
                {
                    // A true result from Attach is not enough; all three late-bound handles must
                    // also be available.
                    if (this.App == null || this.Document == null || this.Utility == null)
                    {
                        success = false;
                    }
                }

                if (success)
                {
                    OnAttached();
                }
            }
            catch (Exception ex)
            {
                success = false;
                ApplicationLog.Instance.AddException(ex);
            }

            // This also covers an exception thrown by OnAttached, so a partly attached state is
            // rolled back.
            if (!success)
            {
                Detach();
            }

            return success;
        }

        public void Detach()
        {
            try
            {
                if (this.Document != null)
                {
                    // Puts back the layer held in _activeLayer, which may be null.
                    this.Document.ActiveLayer = _activeLayer;
                }
                // CECOLOR is restored only when a previous value was saved.
                if(this._ceColor != null)
                {
                    this.SetVariable("CECOLOR", _ceColor);
                }
                // Clearing the saved values keeps a second Detach from restoring them again.
                _activeLayer = null;
                _ceColor = null;
            } 
            catch(Exception ex)
            {
                ApplicationLog.Instance.AddException(ex);
            }
            // DoDetach runs even when restoring the layer or colour throws.
            DoDetach();
        }

        protected abstract bool Attach();
        protected abstract void DoDetach();

        public abstract dynamic Document { get; }

        private double _fenretorCADScale;
        private dynamic _activeLayer;
        private dynamic _ceColor;

        public IDisposable FocusCad()
        {
            // disable focus mechanism for CAD if process doesn't belong to FENRETOR
            if (Application.Current != null)
            {
                return new FocusDisposable(this.App, CreateInfoText(), this);
            }

            return new NoOpDisposable();
        }

        public void SwitchToCad()
        {
            try
            {
                // The CAD window handle is cast to IntPtr for activation; failures are only
                // logged.
                WindowOperations.ActivateWindow((IntPtr)this.App.HWND);
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.AddException(ex);
            }
        }
        public void Undo()
        {
            // The trailing space ends the command input, so the undo runs without further input.
            this.SendCommand("_Undo 1 ");
        }

        public abstract dynamic App { get; }

        public abstract dynamic Utility { get; }

        public bool IsOrthoCameraRotated()
        {
            // 45 degree view cannot be restored in CAD simply with orthogonal projection (from CAD) - always an additional rotation is active
            try
            {
                // A non-zero VIEWTWIST means the view is twisted; any read or cast failure counts
                // as not rotated.
                return ((double)GetVariable("VIEWTWIST") != 0);
            }
            catch
            {
                return false;
            }
        }
    }
}
