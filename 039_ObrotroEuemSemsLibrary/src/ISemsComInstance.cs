namespace Obrotro.Euem.Sems.Library
{
    /// <summary>ISemsComInstance provides configurable behavior for the COM instance.</summary>
    public interface ISemsComInstance
    {
        /// <summary>Initialize initializes the SEMS COM instance.</summary>
        /// <remarks>
        /// NOTE: Upon successful initialization it is the responsibility of the 
        ///       implementer to post a SemsStartedSuccessfully event log to inform 
        /// that SEMS has started successfully: 
        ///   logHelper.SemsSucessfulInit();
        /// If this event is logged the system will terminate it automatically.
        /// </remarks>
        void Initialize();

        /// <summary>Terminate terminates SEMS COM instance.</summary>
        /// <remarks>
        /// NOTE: It is the responsibility of the Terminate method's implementer to post 
        /// SemsStoppedSuccessfully event log to inform that SEMS has stopped successfully: 
        ///   logHelper.SemsSuccessTermination();
        /// </remarks>
        void Terminate();
    }
}
