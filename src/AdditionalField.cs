/*
 * Defines the in-memory shape of one configurable input field and its name/value attributes. Code
 * elsewhere fills each field from stored configuration rows and then uses its type, length limits,
 * required flag and list items to build and check the matching input control.
 */
using System;
using System.Collections.Generic;

namespace CSImageUpload
{
	public class AdditionalField
	{
		#region Private Members
		/// <summary>
		/// Items for a list-type field, kept in the order AddListItem adds them. ListValues hands
		/// back this same list object, not a copy, so a caller that changes it changes the field.
		/// </summary>
		private List<string> m_oListValues = new List<string>();
		private List<FieldAttribute> m_oFieldAttributes = new List<FieldAttribute>();
        private int m_iSortIndex;
		private string m_sColumnName;
        private string m_sLabel;
        private string m_sDataType;
        /// <summary>
        /// As Gallery uses them, both limits apply only to non-empty text, and a MaxLength of 0
        /// means no upper limit.
        /// </summary>
        private int m_iMinLength;
        private int m_iMaxLength;
        private bool m_bRequired;
		#endregion Private Members

		#region Properties
        public int SortIndex {
            get { return m_iSortIndex; }
			set { m_iSortIndex = value; }
		}

        public string ColumnName {
            get { return m_sColumnName; }
			set { m_sColumnName = value; }
		}

        public string Label {
            get { return m_sLabel; }
			set { m_sLabel = value; }
		}

        public string DataType {
            get { return m_sDataType; }
			set { m_sDataType = value; }
		}

        public int MinLength {
            get { return m_iMinLength; }
			set { m_iMinLength = value; }
		}

        public int MaxLength {
            get { return m_iMaxLength; }
			set { m_iMaxLength = value; }
		}

        public bool Required {
            get { return m_bRequired; }
			set { m_bRequired = value; }
		}

        public List<string> ListValues {
			get{ return m_oListValues; }
		}

		public void AddListItem(string ListItem)
		{
			m_oListValues.Add(ListItem);
		}

        public List<FieldAttribute> Attributes {
			get{ return m_oFieldAttributes; }
		}

		public void AddFieldAttribute(FieldAttribute Attribute)
		{
			m_oFieldAttributes.Add(Attribute);
		}
		#endregion Properties
	}

	/// <summary>
	/// One name/value pair attached to an AdditionalField through AddFieldAttribute.
	/// </summary>
	public class FieldAttribute
	{
		private string m_sAttributeName;
        private string m_sAttributeValue;

        public string AttributeName {
            get { return m_sAttributeName; }
			set { m_sAttributeName = value; }
		}

        public string AttributeValue {
            get { return m_sAttributeValue; }
			set { m_sAttributeValue = value; }
		}
	}	
}
