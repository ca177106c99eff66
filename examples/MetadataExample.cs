/*
 * Prints a combined TriggerAction flag value with its number, and the SqlServerVersion that major
 * version 10 casts to.
 */
using System;
using MireZo.Background.MetadataLearningLib;

namespace Examples
{
    static class MetadataExample
    {
        public static void Run()
        {
            TriggerAction actions = TriggerAction.AfterInsert | TriggerAction.AfterUpdate;
            Console.WriteLine("{0} = {1}", actions, (int)actions);
            Console.WriteLine("major version 10 = {0}", (SqlServerVersion)10);
        }
    }
}
