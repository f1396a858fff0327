/*
 * Runs the program as a Windows service and provides the string-join extension used to build
 * ';'-separated replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace Valsanex.FileCommunicator
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service()
            };
            ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Joins any string sequence with the separator; an empty sequence gives an empty string.
        /// </summary>
        public static string JoinString(this IEnumerable<string> list, string stSeparator)
        {
            return String.Join(stSeparator, list.ToArray());
        }
    }
}
