// Stand-in for the game's HUD build selection and crafting panel: TMP labels that show the selected
// piece and the recipes, each text put through Localize as the game does. Not the game's code.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public sealed class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;

    private void Awake()
    {
        // The stub builds both labels itself here; in the game these fields are references set on
        // the prefab.
        instance = this;
        m_buildSelection = InventoryGui.Label(transform, "SelectedName");
        m_pieceDescription = InventoryGui.Label(transform, "SelectedDescription");
    }

    public void SetupPieceInfo(Piece piece)
    {
        m_buildSelection.text = Localization.instance.Localize(piece.m_name);
        m_pieceDescription.text = Localization.instance.Localize(piece.m_description);
    }
}

public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public RectTransform m_crafting;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    public sealed class RecipeDataPair { public GameObject InterfaceElement; }

    internal static RectTransform Node(Transform parent, string name)
    {
        var node = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        node.SetParent(parent);
        node.rect = new Rect(0, 0, 200, 20);
        return node;
    }

    internal static TMP_Text Label(Transform parent, string name) => Node(parent, name).gameObject.AddComponent<TMP_Text>();

    private void Awake()
    {
        instance = this;
        m_crafting = Node(transform, "Crafting");
        m_recipeName = Label(m_crafting, "RecipeName");
        m_recipeDecription = Label(m_crafting, "RecipeDescription");
    }

    /// <summary>Opens or closes the crafting panel.</summary>
    public void Show(bool crafting) => m_crafting.gameObject.SetActive(crafting);

    /// <summary>Lists the recipes (one element each) and selects the first.</summary>
    public void UpdateRecipeList(List<ItemDrop> recipes)
    {
        // Old elements are only deactivated and stay under the panel, whereas the game destroys
        // them before it builds the new list.
        foreach (var pair in m_availableRecipes) pair.InterfaceElement.SetActive(false);
        m_availableRecipes.Clear();
        foreach (var item in recipes)
        {
            var element = Node(m_crafting, "RecipeElement").gameObject;
            Label(element.transform, "name").text = Localization.instance.Localize(item.m_itemData.m_shared.m_name);
            m_availableRecipes.Add(new RecipeDataPair { InterfaceElement = element });
        }
        if (recipes.Count == 0) return;
        m_recipeName.text = Localization.instance.Localize(recipes[0].m_itemData.m_shared.m_name);
        m_recipeDecription.text = Localization.instance.Localize(recipes[0].m_itemData.m_shared.m_description);
    }
}
