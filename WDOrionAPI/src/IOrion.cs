using System;





using WDOrionAPI.Serializable;



namespace WDOrionAPI

{
    /// <summary>

    /// Main interface for the WDOrionAPI.

    /// </summary>
    public interface IOrion : IDisposable

    {

        /// <summary>

        /// Gets basic system information.

        /// </summary>
        /// <returns>A simplified snapshot of information about the system.</returns>
        SystemInformation GetSystemInformation();

    }



    /// <summary>

    /// Factory for generating WDOrion interface objects (IOrion).

    /// </summary>
    public interface IOrionFactory

    {

        /// <summary>

        /// Creates a concrete instance of the WDOrion interface.

        /// </summary>
        /// <param name="ipAddress">Static IP address or URL of device.</param>
        /// <returns>IOrion object with set device address.</returns>
        IOrion Create(string ipAddress);

    }

}
