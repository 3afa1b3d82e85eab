using System;

namespace Intel.Ipf.CoreLib
{
    /// <summary>
    /// Encapsulates C# type
    /// </summary>
    public class CsTypeAttribute : Attribute, IEquatable<CsTypeAttribute>
    {
        /// <summary>
        /// Only byte may be flagged as an array; passing any other type with array set to true
        /// throws ArgumentException.
        /// </summary>
        public CsTypeAttribute(Type csType, bool array = false)
        {
            this.CsType = csType;
            this.CsTypeArray = array;

            if ((array == true) && (csType != typeof(byte)))
            {
                throw new ArgumentException("array is only supported with byte type");
            }
        }

        public Type CsType { get; }

        public bool CsTypeArray { get; }
 
        /// <summary>
        /// Overrided object.ToString() method
        /// </summary>
        /// <returns> string </returns>
        public override string ToString()
        {
            // Array attributes print with a trailing "[]", so typeof(byte) with array true gives
            // "System.Byte[]".
            return CsTypeArray ? CsType?.ToString() + "[]" : CsType.ToString();
        }

        /// <summary>
        /// Overrided System.Object method
        /// </summary>
        /// <returns>int</returns>      
        public override int GetHashCode()
        {
            // Combines both fields that Equals compares, so equal attributes always hash alike.
            return CsType.GetHashCode() ^ CsTypeArray.GetHashCode();
        }

        /// <summary>
        /// Checks if object is equal to this type
        /// </summary>
        /// <param name="obj">object to check</param>
        /// <returns>true if it is equal</returns>
        public override bool Equals(System.Object obj)
        {
            return Equals(obj as CsTypeAttribute);
        }

        /// <summary>
        /// Checks if the type is equal to argument
        /// </summary>
        /// <param name="otherTypeAttribute">type to check</param>
        /// <returns>true if it is equal</returns>
        public bool Equals(CsTypeAttribute otherTypeAttribute)
        {
            if (otherTypeAttribute is null)
            {
                return false;
            }

            if (ReferenceEquals(this, otherTypeAttribute))
            {
                return true;
            }

            // The exact runtime type must match, so a derived attribute never equals a base one
            // and Equals stays symmetric.
            if (GetType() != otherTypeAttribute.GetType())
            {
                return false;
            }

            return CsType == otherTypeAttribute.CsType && CsTypeArray == otherTypeAttribute.CsTypeArray;
        }

        /// <summary>
        /// Overriden equality operator
        /// </summary>
        /// <param name="lhs">left operand</param>
        /// <param name="rhs">right operand</param>
        /// <returns>true if types are equal</returns>
        public static bool operator ==(CsTypeAttribute lhs, CsTypeAttribute rhs)
        {
            // Two null operands are equal; a null left operand equals nothing else.
            if (lhs is null)
            {
                return (rhs is null);
            }

            // Equals handles the case of null on right side.
            return lhs.Equals(rhs);
        }

        /// <summary>
        /// Overriden non-equality operator
        /// </summary>
        /// <param name="lhs">left operand</param>
        /// <param name="rhs">right operand</param>
        /// <returns>true if types are not equal</returns>
        public static bool operator !=(CsTypeAttribute lhs, CsTypeAttribute rhs)
        {
            // Defined through == so the two operators can never disagree.
            return !(lhs == rhs);
        }
    }
}
