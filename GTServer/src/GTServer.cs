using System;

namespace GTServer
{
    #region Delegates

    /// <summary>
    /// The function signature for methods that want to handle errors that occur in the server.
    /// </summary>
    public delegate void ErrorHandler(Exception e, string explanation);

    #endregion Delegates
}
