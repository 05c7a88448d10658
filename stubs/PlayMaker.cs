// Stand-in for PlayMaker (not the real one): the FSM component with its name, active state and GameObject variables.
// The host sets the state and the variables; no state machine runs.
using System;
using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour
{
    public string FsmName { get; set; }
    /// <summary>
    /// Settable here; PlayMaker's ActiveStateName is read-only.
    /// </summary>
    public string ActiveStateName { get; set; }
    public FsmVariables FsmVariables { get; } = new FsmVariables();
}

namespace HutongGames.PlayMaker
{
    public class FsmVariables
    {
        public FsmGameObject[] GameObjectVariables { get; set; } = new FsmGameObject[0];

        public FsmGameObject GetFsmGameObject(string name) => Array.Find(GameObjectVariables, variable => variable.Name == name);
    }

    public class FsmGameObject
    {
        public FsmGameObject(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public GameObject Value { get; set; }
    }
}
