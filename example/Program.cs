// The start. It does the mod loader's part and no more: it makes a GameObject and adds the plug-in
// to it, which runs Awake. Awake binds the settings into BepInEx/config/com.dranodex.lagfix.cfg under
// the working folder, patches the game's methods and logs that the plug-in is loaded.
using LagFix;
using UnityEngine;

new GameObject("LagFix").AddComponent<LagFixPlugin>();
