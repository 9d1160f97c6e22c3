/*
 * Maps a users list with no namespace onto a List of User, where each user element carries an ID,
 * user name, full name and two flags; Order fixes the sequence from user_id to is_password.
 */
using System;

using System.Collections.Generic;


using System.Runtime.Serialization;





namespace WDOrionAPI.Serializable

{
    [DataContract(Name = "user", Namespace = "")]

    public class User

    {



        [DataMember(Name = "user_id", Order = 1)]

        public string UserId { get; set; }



        [DataMember(Name = "username", Order = 2)]

        public string UserName { get; set; }



        [DataMember(Name = "fullname", Order = 3)]

        public string FullName { get; set; }



        /// <summary>
        /// Flags are real bools here, so missing elements read as false.
        /// </summary>
        [DataMember(Name = "is_admin", Order = 4)]

        public bool IsAdmin { get; set; }



        [DataMember(Name = "is_password", Order = 5)]

        public bool IsPassword { get; set; }

    }



    [KnownType(typeof(User[]))]

    [CollectionDataContract(Name = "users", Namespace = "", ItemName = "user")]

    public class Users : List<User>

    {



    }

}
