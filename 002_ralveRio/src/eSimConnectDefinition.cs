/*
 * Ids of the variable groups that the server reads on demand through Program.IssueVarsForIdent,
 * and the positions of the variables inside a group. A group id is also the data definition and
 * request id its variables use on the shared SimConnect session (one definition per variable,
 * numbered from the group id up), so group ids are four-character tags well away from the
 * session's sequential Definitions and DataRequests. Positions index Program.VarValues[group].
 */
namespace ralveRio
{
    internal enum eSimConnectDefinition
    {
        /// <summary>Position of the jetway's docked level (0 none, 1 docked) in VARS_GSX_MENU.</summary>
        GSX_LevelDockedL = 0,

        /// <summary>The ground-services menu variables ("GSXM").</summary>
        VARS_GSX_MENU = 0x4753584D
    }
}
