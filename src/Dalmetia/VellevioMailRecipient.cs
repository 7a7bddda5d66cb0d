/*
 * Holds one recipient's address, display name and an integer type. The constructors set these
 * through the properties.
 */
using System;

namespace Vellevio.Dalmetia
{
    public class VellevioMailRecipient
    {
        private string email;
        private string displayName;
        /// <summary>
        /// Stays 0 unless the three-argument constructor or the setter assigns it.
        /// </summary>
        private int type;

        public string Email
        {
            get
            {
                return email == null ? email : email.ToLower().Trim();
            }

            set
            {
                email = value;
            }
        }

        public string DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                displayName = value;
            }
        }

        public int Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        /// <summary>
        /// Leaves the address and the name null and the type 0 until the properties are set.
        /// </summary>
        public VellevioMailRecipient()
        {
        }

        public VellevioMailRecipient(string email, string displayName)
        {
            Email = email;
            DisplayName = displayName;
        }

        public VellevioMailRecipient(string email, string displayName, int type)
        {
            Email = email;
            DisplayName = displayName;
            Type = type;
        }
    };
}
