using System;
using System.Collections.Generic;
using Paxton.Net2.OemClientLibrary;

namespace Jalsavex.Paxton.PaxtonWrapper
{
    /// <summary>
    /// The door list in UserListPayload's layout: the ACU address stands where a user has its id,
    /// the door name where a user has its name.
    /// </summary>
    public class DoorListPayload : UserListPayload
    {
        public DoorListPayload(IDoors doors)
        {
            foreach (KeyValuePair<int, string> x in doors.DoorsDictionary())
            {
                UserInfo door = new UserInfo();
                door.UserId = x.Key;
                door.Name = x.Value;
                Size += 4 + 2 + door.Name.Length;
                d_users.Add(door);
            }
        }
    }
}
