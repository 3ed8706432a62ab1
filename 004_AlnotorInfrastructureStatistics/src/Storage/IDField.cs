/*
 * Names the key column of a statistic row together with its value, and serves as a dictionary key,
 * so equality and hashing combine the field name and value.
 */
using System;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    public class IDField
    {
        public IDField()
        {

        }
        
        public IDField(string name)
        {
            this.FieldName = name;
            // A null or empty name falls back to ID with value 0, which InMemoryTable.AddData
            // replaces with the next counter number.
            if (string.IsNullOrEmpty(FieldName))
            {
                FieldName = "ID";
                this.Value = 0;
            }
        }

        public IDField(string fieldName, object value)
        {
            this.FieldName = fieldName;
            this.Value = value;
            if (string.IsNullOrEmpty(FieldName))
            {
                FieldName = "ID";
            }
        }

        public string FieldName { get; private set; }

        public object Value { get; set; }

        public override bool Equals(object obj)
        {
            if (obj is IDField other && other.FieldName == FieldName)
            {
                // Values are compared with Equals, so a boxed int 5 matches another int 5 but not
                // a long 5; otherwise equality falls back to reference equality.
                if (this.Value == null && other.Value == null || (this.Value != null && this.Value.Equals(other.Value)))
                    return true;
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // FieldName must be set here; the parameterless constructor leaves it null.
            int hashCode = this.FieldName.GetHashCode();
            if (this.Value != null)
                hashCode = hashCode ^ this.Value.GetHashCode();
            return hashCode;
        }

        public override string ToString()
        {
            return FieldName + "=" + (Value == null ? "null" : Value);
        }
    }
}
