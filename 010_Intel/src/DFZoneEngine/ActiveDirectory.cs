using System.DirectoryServices.ActiveDirectory;

namespace Intel.DigitalFenceService
{
    /// <summary>
    /// Tells whether the computer's Active Directory domain can be reached.
    /// </summary>
    public interface IActiveDirectory
    {
        bool IsPresent();
    }

    public class ActiveDirectory : IActiveDirectory
    {
        private static ActiveDirectory instance;

        private ActiveDirectory()
        {
        }

        public static IActiveDirectory GetInstance()
        {
            if (instance == null)
            {
                instance = new ActiveDirectory();
            }

            return instance;
        }

        /// <summary>
        /// True when the domain the computer is joined to answers.
        /// </summary>
        public bool IsPresent()
        {
            try
            {
                using (Domain domain = Domain.GetComputerDomain())
                {
                    return true;
                }
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                return false;
            }
        }
    }
}
