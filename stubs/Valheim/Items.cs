// Stand-in for the game's item, piece and status-effect records and ObjectDB: plain data, and an item
// tooltip built from its name, description and status effects. Not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class StatusEffect
{
    public string m_name;
    public string m_tooltip;
}

public sealed class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public sealed class Piece : MonoBehaviour
{
    public string m_name;
    public string m_description;
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();

        public sealed class SharedData
        {
            public string m_name;
            public string m_description;
            public StatusEffect m_attackStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip()
        {
            var text = new StringBuilder("<color=orange>" + m_shared.m_name + "</color>\n" + m_shared.m_description);
            foreach (var effect in new[] { m_shared.m_attackStatusEffect, m_shared.m_equipStatusEffect,
                m_shared.m_setStatusEffect, m_shared.m_consumeStatusEffect })
                if (effect != null) text.Append("\n<color=yellow>" + effect.m_name + "</color>\n" + effect.m_tooltip);
            return text.ToString();
        }
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    /// <summary>
    /// This stub only sets the instance, while the game's ObjectDB also builds its item lookup on
    /// Awake.
    /// </summary>
    private void Awake() => instance = this;
}
