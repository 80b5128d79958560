/*
 * The start: does the host's part and no more. It loads the sample drive into the stand-in host,
 * builds the keypad menus from it and prints the visibility tree, the three user menus and the
 * personalised parameters with their result values.
 */
using System;
using System.Collections.Generic;
using ATV71Personalisation;
using HostStandIn;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            PersonalisationHMIDataManager manager = new PersonalisationHMIDataManager(SampleDrive.Load());
            HMINode root = manager.Build();
            manager.BuildMyMenu();
            manager.BuildParametersTabTreeViewMenu();

            Console.WriteLine("Keypad menu visibility:");
            Print(root, 1);
            foreach (KeyValuePair<string, List<HMIData>> menu in manager.GetMyMenuList())
            {
                Console.WriteLine("User menu " + menu.Key + ":");
                foreach (HMIData item in menu.Value)
                    Console.WriteLine("  " + item.GetMyMenuPos() + ": " + HMIData.BuildMyMenuText(item));
            }
            Console.WriteLine("Personalised parameters:");
            foreach (ParameterPersonalizationDetails slot in manager.PersonalizedParamDico.Values)
                Console.WriteLine("  {0} at {1}, shown as \"{2}\" in {3}: {4} x {5} / {6} + {7} = {8}", slot.ParamId, slot.ParamAddress,
                    slot.CustomizedPrmLabel, slot.CustomizedPrmUint, slot.ParameterCurrentValue, slot.Multiplier, slot.Divider, slot.Offset, slot.ParamResultValue);
        }

        private static void Print(HMINode node, int depth)
        {
            Console.WriteLine(new string(' ', 2 * depth) + node.Text + (node.ParamStatusPty.IsHidden() ? "  [hidden]" : ""));
            foreach (HMINode child in node.Nodes)
                Print(child, depth + 1);
        }
    }
}
