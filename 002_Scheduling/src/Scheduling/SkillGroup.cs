/*
 * A named group of skills with no repeated codes. It keeps a comma-separated list of skill names
 * that is rebuilt on every successful add.
 */
using ConstraintModel;
using NORRELIX.ShiftSolver.Tools;

namespace Scheduling
{
    class SkillGroup
    {
        private string joinedNames = "";
        internal Skill[] Skills = new Skill[0];
        internal readonly string Name = "";
        /// <summary>
        /// Stays -1 unless assigned from outside this class.
        /// </summary>
        internal int Index = -1;
        internal SkillGroup(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Null is ignored silently. A skill whose code is already present is only logged as a
        /// warning, and the joined names are left unchanged.
        /// </summary>
        internal void AddSkill(Skill skill)
        {
            if (skill == null)
            {
                return;
            }
            if (ContainsSkill(skill))
            {
                ErrorLogger.WriteError("Warning: SkillGroup: '" + this.Name + "' already contains skill " + skill + ".");
            }
            else
            {
                ArrayHelper.Append(ref Skills, skill);
                UpdateJoinedNames();
            }
        }
        /// <summary>
        /// Joins the names in insertion order, for example "Cook, Driver".
        /// </summary>
        private void UpdateJoinedNames()
        {
            if (Skills.Length == 0)
            {
                this.joinedNames = "";
                return;
            }
            this.joinedNames = this.Skills[0].Name;
            for (int i = 1; i < this.Skills.Length; i++)
            {
                this.joinedNames = this.joinedNames + ", " + this.Skills[i].Name;
            }
        }

        internal string JoinedNames()
        {
            return this.joinedNames;
        }
        /// <summary>
        /// Compares codes directly rather than calling Skill.Equals, so the type check in Equals
        /// plays no part here.
        /// </summary>
        internal bool ContainsSkill(Skill skill)
        {
            if (skill == null)
            {
                return false;
            }
            for (int i = 0; i < Skills.Length; i++)
            {
                if (Skills[i].Code == skill.Code)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
