using System;
using System.Diagnostics.CodeAnalysis;


namespace Obrotro.Fenvavel.DorraZo.Win32
{
    /// <summary>
    /// Implementers must stop raising Ticked once disposed; Interval has no unit enforced by the
    /// type.
    /// </summary>
    public interface ISimpleTimer : IDisposable
    {

        /// <summary>
        /// This method starts the Timer . 
        /// </summary>
        void Start();


        /// <summary>
        /// This method Stops the Timer . 
        /// </summary>
         void Stop();

          /// <summary>
        /// This property Gets or Sets the Interval.
        /// Get: This property will Get the Interval of the Timer.
        /// We can Get the Interval for the timer. This value can be in milliseconds.
        /// Set : This property is used to Set the Interval of the timer.
        /// We can Set the Interval for the timer. This value can be in milliseconds.
        /// </summary>    
        int Interval { get; set; }


         /// <summary>
        /// This property raise when a given time elapsed.
        /// </summary>  
        event EventHandler Ticked;
        

    }
}
