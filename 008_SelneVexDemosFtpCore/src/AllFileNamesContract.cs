/*
 * Carries a list of file names as a plain data holder with no logic of its own.
 */
using System.Collections.Generic;

namespace SelneVex.Demos.Ftp.Core
{
    public class AllFileNamesContract
    {
        /// <summary>
        /// Null until a list is assigned through the setter.
        /// </summary>
        private List<string> allFileNamesList;

        public AllFileNamesContract()
        {
        }


        public List<string> AllFileNamesList
        {
            get { return allFileNamesList; }
            set { allFileNamesList = value; }
        }

    }
}
