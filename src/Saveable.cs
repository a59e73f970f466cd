using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Unity's serializer does not store System.Type or KeyValuePair fields. ComponentsToIgnore and
/// MembersToIgnore therefore can't be set in the Inspector and must be filled from code.
/// </summary>
[AddComponentMenu("SaveIt/Saveable")]
public class Saveable : MonoBehaviour
{
    public GameObject Prefab = null;
    /// <summary>
    /// If <c>true</c> all childs of this <see cref="GameObject"/> will be saved too otherwise only the <see cref="GameObject"/> this script is attached to.
    /// </summary>
    public bool SaveChildren = true;
    /// <summary>
    /// Allows to store components which should be ignored while saving. Leave empty to save all components.
    /// </summary>
    public List<Type> ComponentsToIgnore = new List<Type>();
    /// <summary>
    /// Allows to store members which should be ignored while saving. Leave empty to save all members.
    /// </summary>
    public List<KeyValuePair<Type, List<string>>> MembersToIgnore = new List<KeyValuePair<Type, List<string>>>();
}
