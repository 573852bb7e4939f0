/*
 * Lazily created single instance holding a name-to-value dictionary of global headers. The
 * dictionary field is internal, so code in the assembly reads and changes it directly.
 */
using System;
using System.Collections.Generic;

namespace IBM.Fenmeto
{
    class HeaderRepository
    {
        private static HeaderRepository headerRepository;

        internal Dictionary<String, String> globalHeaders;

        private HeaderRepository()
        {
            globalHeaders = new Dictionary<String, String>();
        }

        public static HeaderRepository getInstance()
        {
            if (headerRepository == null)
            {
                headerRepository = new HeaderRepository();
            }
            return headerRepository;
        }
    }
}
