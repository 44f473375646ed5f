using BepInEx;
using UnityEngine;
using RoR2;
using LormeRio_Core;
using LormeRio_Core.DisableSuppress;
using RoR2.ContentManagement;
using RoR2.Skills;
using RoR2.Audio;
using RoR2.UI;
using EntityStates;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using MonoMod.RuntimeDetour;
using System.Reflection.Emit;
using Color = UnityEngine.Color;
using Path = System.IO.Path;
using File = System.IO.File;
using System.Security;
using System.Security.Permissions;
using System.IO;

namespace GardeNex
{
    public partial class GardeNexPlugin
    {

    }
}
