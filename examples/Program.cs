using System;
using System.Collections.Generic;
using GroupContentClient;

namespace GroupListExample
{
    // GroupContentClient as a library: loads a group list (a file path, or a URL such as file://...),
    // saves its groups into the database (the registry's DBPath, or Spectrum.dat beside the program),
    // then reads one group's URL and version back from the database.
    // Usage: GroupListExample.exe LIST [GROUP]
    static class Program
    {
        static void Main(string[] args)
        {
            GroupList groups = new GroupList();
            if (args[0].Contains("://"))
                groups.LoadListFromURL(args[0]);
            else
                groups.LoadListFromFile(args[0]);

            Client client = new Client("Spectrum", args.Length > 1 ? args[1] : groups.Items[0].Name);
            client.SaveGroupsInDB(groups, new List<string>());
            client.LoadGroupInfoFromDB();
            Console.WriteLine(client.GroupName + ": URL " + client.myGroup.URL + ", version " + client.myGroup.Version);
        }
    }
}
