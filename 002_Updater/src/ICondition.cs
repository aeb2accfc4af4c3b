using System.Xml.Serialization;

namespace Updater
{
    public abstract class ICondition
    {
        public ICondition()
        {
            RequiredResult = true;
        }

        public abstract string Name { get; set; }

        public bool IsMet
        {
            get
            {
                // RequiredResult defaults to true; set it false and IsMet holds only when
                // IsSatisfied is false.
                return IsSatisfied == RequiredResult;
            }
        }


        public bool RequiredResult { get => requiredResult; set => requiredResult = value; }

        internal abstract bool IsSatisfied { get; }
        bool requiredResult;
    }
}
