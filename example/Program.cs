// Starts the game at its title screen and plays it from commands typed on standard input.
using System;
using UnityEngine;

Scenes.Register();
Engine.Start("TitleScreen");
Engine.RunCommands(Console.In);
