using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Prende acessórios com malha "skinned" (orelhas, chifres) no corpo do player: instancia o
/// prefab como filho do corpo e religa os ossos de cada SkinnedMeshRenderer aos ossos do corpo
/// com o mesmo nome, pra malha seguir a animação do esqueleto real.
/// </summary>
public static class SkinnedAccessoryAttacher
{
    // Acessórios instanciados por aqui; os ossos próprios deles não contam como esqueleto real.
    private static readonly HashSet<Transform> Attached = new HashSet<Transform>();

    /// <summary>
    /// Instancia <paramref name="prefab"/> sob <paramref name="root"/> e religa os ossos. Com
    /// <paramref name="removeOwnSkeleton"/>, o esqueleto próprio do acessório (filhos sem nenhum
    /// Renderer) é apagado depois de religado, se todos os ossos acharam par no corpo.
    /// </summary>
    public static GameObject Attach(GameObject prefab, Transform root, bool removeOwnSkeleton)
    {
        if (prefab == null || root == null) return null;

        Dictionary<string, Transform> bodyBones = new Dictionary<string, Transform>();
        CollectBones(root, bodyBones);

        GameObject instance = Object.Instantiate(prefab, root, false);
        instance.name = prefab.name;
        if (!instance.activeSelf) instance.SetActive(true);
        Attached.Add(instance.transform);

        bool allMatched = true;
        foreach (SkinnedMeshRenderer smr in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Transform[] bones = smr.bones;
            if (bones != null)
            {
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] != null && bodyBones.TryGetValue(bones[i].name, out Transform bone)) bones[i] = bone;
                    else allMatched = false;
                }
                smr.bones = bones;
            }
            if (smr.rootBone != null)
            {
                if (bodyBones.TryGetValue(smr.rootBone.name, out Transform rootBone)) smr.rootBone = rootBone;
                else allMatched = false;
            }
        }

        if (removeOwnSkeleton && allMatched)
        {
            List<GameObject> unused = new List<GameObject>();
            foreach (Transform child in instance.transform)
                if (child.GetComponentInChildren<Renderer>(true) == null) unused.Add(child.gameObject);
            foreach (GameObject go in unused) Object.DestroyImmediate(go);
        }

        return instance;
    }

    /// <summary>Osso do esqueleto real com esse nome (busca em profundidade, ignorando acessórios presos).</summary>
    public static Transform FindRealBone(Transform root, string name)
    {
        if (root == null || string.IsNullOrEmpty(name)) return null;
        foreach (Transform child in root)
        {
            if (child == null || Attached.Contains(child)) continue;
            if (child.name == name) return child;
            Transform found = FindRealBone(child, name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Esquece os acessórios que já foram destruídos.</summary>
    public static void PurgeDestroyedEntries()
    {
        Attached.RemoveWhere(t => t == null);
    }

    private static void CollectBones(Transform t, Dictionary<string, Transform> bones)
    {
        foreach (Transform child in t)
        {
            if (child == null || Attached.Contains(child)) continue;
            if (!bones.ContainsKey(child.name)) bones[child.name] = child;
            CollectBones(child, bones);
        }
    }
}
