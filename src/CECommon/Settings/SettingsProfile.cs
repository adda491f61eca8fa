using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Settings
{
    /// <summary>
    /// Base of every settings profile: its id, whether it is the default profile, and the stored
    /// profiles it refers to.
    /// </summary>
    [Serializable]
    public abstract class SettingsProfile : ISettingsObject
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public bool IsDefault { get; set; }

        public List<SettingsProfile> StoredProfiles { get; set; } = new List<SettingsProfile>();

        public abstract XmlElement SaveToXml(XmlDocument xml);

        public abstract ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);

        /// <summary>
        /// Writes the base fields into the profile's element and returns it.
        /// </summary>
        public XmlElement SaveBaseToXml(XmlDocument xml, XmlElement xn)
        {
            XmlElement id = xml.CreateElement("Id");
            id.InnerText = Id.ToString();
            xn.AppendChild(id);
            XmlElement isDefault = xml.CreateElement("IsDefault");
            isDefault.InnerText = IsDefault.ToString();
            xn.AppendChild(isDefault);
            return xn;
        }

        /// <summary>
        /// Reads the base fields written by SaveBaseToXml; missing fields keep their values.
        /// </summary>
        public void LoadBaseToXml(XmlNode xnMain)
        {
            if (xnMain.SelectSingleNode("Id") != null)
                Id = SettingsLoader.LoadGuid(xnMain, "Id", false);

            if (xnMain.SelectSingleNode("IsDefault") != null)
                IsDefault = SettingsLoader.LoadBoolean(xnMain, "IsDefault", false);
        }

        public virtual List<ValidateResult> Validate()
        {
            return new List<ValidateResult>();
        }

        /// <summary>
        /// Keeps, of the given profiles, those that this profile refers to.
        /// </summary>
        public virtual void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
        {
            StoredProfiles = storedProfiles.Where(p => HasProfileId(p.Id)).ToList();
        }

        public virtual void StoreItems()
        {
        }

        /// <summary>
        /// The base profile refers to no other profile.
        /// </summary>
        public virtual bool HasProfileId(Guid id)
        {
            return false;
        }

        public virtual void ReplaceProfileId(Guid oldId, Guid newId)
        {
        }
    }

    public class ValidateResult
    {
        public enum Weights
        {
            Warning,
            Fatal
        }

        public ValidateResult(string message, Weights weight)
        {
            Message = message;
            Weight = weight;
        }

        public string Message { get; }

        public Weights Weight { get; }
    }
}
