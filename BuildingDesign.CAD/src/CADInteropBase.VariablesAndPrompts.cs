/*
 * Wraps late-bound calls on the Document and Utility objects to read and write named variables,
 * send command strings and prompt for points or corners. Every member except GetVariable catches
 * exceptions, logs them to the application log and does not rethrow. The point and corner prompts
 * return null after a logged failure.
 */
using System;
using LorsaRa.Common;

namespace BuildingDesign.CAD
{
    public abstract partial class CADInteropBase : ICADInterop
    {
        public dynamic GetVariable(string variableName)
        {
            // There is no try/catch here, so a failure in the late-bound call reaches the caller.
            return ((dynamic)Document).GetVariable(variableName);
        }

        public void SetVariable(string variableName, object value)
        {
            // A failed set is only logged, so the caller gets no sign the value was not applied.
            try
            {
                ((dynamic)Document).SetVariable(variableName, value);
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
            }


        }

        public void SendCommand(string command)
        {
            try
            {
                ((dynamic)Document).SendCommand(command);
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
            }
        }

        public double[] GetPoint(string message)
        {
            try
            {
                // Type.Missing leaves the optional first argument unset.
                return (double[])((dynamic)Utility).GetPoint(Type.Missing, message);
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
            }
            // Reached only after a logged exception, so callers must treat null as failure.
            return null;
        }

        public double[] GetPoint(double[] point, string message)
        {
            try
            {
                return (double[])((dynamic)Utility).GetPoint(point, message);
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
            }
            return null;
        }

        public double[] GetCorner(double[] point, string message)
        {
            {
                try
                {
                    // A result that is not a double[] makes the cast throw, which is logged and
                    // leads to null.
                    return (double[])((dynamic)Utility).GetCorner(point, message);
                }
                catch (Exception e)
                {
                    ApplicationLog.Instance.AddException(e);
                }
                return null;
            }
        }
    }
}
