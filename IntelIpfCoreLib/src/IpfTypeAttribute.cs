using System;

namespace Intel.Ipf.CoreLib
{
    /// <summary> 
    /// Encapsulates IPF type.
    /// </summary>
    public class IpfTypeAttribute : Attribute, IEquatable<IpfTypeAttribute>
    {
        /// <summary>
        /// The type is fixed here; the private setter is not used anywhere else in this class.
        /// </summary>
        public IpfTypeAttribute(IpfDataType ipfType)
        {
            this.IpfType = ipfType;
        }

        /// <summary>
        /// IPF type
        /// </summary>
        public IpfDataType IpfType { get; private set; }

        /// <summary>
        /// Overrided object.ToString() method
        /// </summary>
        /// <returns> string </returns>
        public override string ToString()
        {
            return IpfType.ToString();
        }

        /// <summary>
        /// Overrided System.Object method
        /// </summary>
        /// <returns>int</returns>      
        public override int GetHashCode()
        {
            // Hashes only IpfType, the one field Equals compares, so equal attributes hash alike.
            return IpfType.GetHashCode();
        }

        /// <summary>
        /// Checks if object is equal to this attribute
        /// </summary>
        /// <param name="obj">object to check</param>
        /// <returns>true if it is equal</returns>
        public override bool Equals(System.Object obj)
        {
            return Equals(obj as IpfTypeAttribute);
        }

        /// <summary>
        /// Checks if the attribute is equal to argument
        /// </summary>
        /// <param name="otherAttribute">attribute to check</param>
        /// <returns>true if it is equal</returns>
        public bool Equals(IpfTypeAttribute otherAttribute)
        {
            if (otherAttribute is null)
            {
                return false;
            }

            if (ReferenceEquals(this, otherAttribute))
            {
                return true;
            }

            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance and Equals stays symmetric.
            if (GetType() != otherAttribute.GetType())
            {
                return false;
            }

            return IpfType == otherAttribute.IpfType;
        }

        /// <summary>
        /// Overriden equality operator
        /// </summary>
        /// <param name="lhs">left operand</param>
        /// <param name="rhs">right operand</param>
        /// <returns>true if attributes are equal</returns>
        public static bool operator ==(IpfTypeAttribute lhs, IpfTypeAttribute rhs)
        {
            // Null equals only null; a non-null left operand defers to Equals.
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
        /// <returns>true if attributes are not equal</returns>
        public static bool operator !=(IpfTypeAttribute lhs, IpfTypeAttribute rhs)
        {
            // Negates == so the two operators always agree.
            return !(lhs == rhs);
        }
    }
}
