/*
 * Sleeps synchronously for a given number of milliseconds.
 */
namespace Intel.Cst.Core.Util
{
    #region INTERFACES

    public interface ISynchronousClock
    {
        void Sleep(int milliseconds);
    }

    #endregion
}
