/*
 * Snapshot of a team project's name and its work item type collection, taken from a Project;
 * ToString returns the name so list controls show it.
 */
namespace WITD
{
    #region Using Directives

    using Microsoft.TeamFoundation.WorkItemTracking.Client;

    #endregion

    public class ProjectType
    {
        #region Properties

        public string Name
        {
            get;
            set;
        }

        public WorkItemTypeCollection WitTypeCollection
        {
            get;
            set;
        }

        #endregion

        #region Ctors

        public ProjectType(Project proj)
        {
            Name = proj.Name;
            WitTypeCollection = proj.WorkItemTypes;
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            return Name;
        }

        #endregion
    }
}
