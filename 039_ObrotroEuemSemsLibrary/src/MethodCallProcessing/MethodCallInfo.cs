namespace Obrotro.Euem.Sems.Library.MethodCallProcessing
{
    using System;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Simple class for holdling named method call information
    /// </summary>
    public class MethodCallInfo
    {
        /// <summary>
        /// Object method call is on.
        /// </summary>
        internal readonly object Obj;

        /// <summary>
        /// Method name to call
        /// </summary>
        internal readonly string MethodName;

        /// <summary>
        /// Arguments to method
        /// </summary>
        internal readonly Object[] Args;

        /// <summary>
        /// Constructor.
        /// 
        /// Object reference, method to call and call arguments.
        /// </summary>
        internal MethodCallInfo(object obj, string name, object[] args)
        {
            this.Obj = obj;
            this.MethodName = name;
            this.Args = args;
        }

        /// <summary>
        /// Method to print details of the method call
        /// </summary>
        /// <returns>A string of the details of the method call.</returns>
        public override string ToString()
        {
            // The argument count is 0 when Args is null, and ArgsToString then returns an empty
            // string, so the output ends with "Arguments: ".
            return string.Format(CultureInfo.CurrentCulture,
                                "Method '{0}' on Object '{1}' with {2} Arguments: {3}",
                                MethodName, Obj, (Args == null) ? 0 : Args.Length, ArgsToString(Args));
        }

        /// <summary>
        /// Convenience method for constructing a string of the method arguments
        /// </summary>
        /// <param name="args">Argument array to log</param>
        /// <returns>String of the arguments</returns>
        private static string ArgsToString(Object[] args)
        {
            // Each argument is single-quoted and the arguments are comma-separated, so {1, null}
            // gives '1','(null)'.
            StringBuilder all = new StringBuilder();

            if (args != null)
            {
                int count = args.Length;
                for (int i = 0; i < count; ++i)
                {
                    object arg = args[i];
                    all.Append("'");
                    // Arguments are appended using their own ToString, so a null argument is
                    // written as the literal text (null).
                    all.Append((arg == null) ? "(null)" : arg);

                    if ((i + 1) == count)
                    {
                        all.Append("'");
                    }
                    else
                    {
                        all.Append("',");
                    }
                }
            }

            return all.ToString();
        }

    }
}
