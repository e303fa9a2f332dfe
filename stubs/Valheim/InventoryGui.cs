// Stand-in for the game's inventory screen (InventoryGui): just the objects that the plugin clones
// and looks up, opening and closing on a chest, and the player's ctrl+click move into the open chest.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_takeAllButton;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Opens the screen on a chest: the chest is in use and its panel shows.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        container.SetInUse(true);
        m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
        m_containerGrid.m_inventory = container.GetInventory();
        m_containerGrid.transform.parent.gameObject.SetActive(true);
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid.m_inventory = null;
        m_containerGrid.transform.parent.gameObject.SetActive(false);
    }

    /// <summary>
    /// The player's ctrl+click on an item of their own inventory moves the stack into the open chest.
    /// </summary>
    public void MoveToContainer(ItemDrop.ItemData item)
    {
        if (m_currentContainer != null) m_currentContainer.GetInventory().MoveItemToThis(m_playerGrid.GetInventory(), item);
    }

    /// <summary>
    /// Builds the screen at _GameMain/LoadingGUI/PixelFix/IngameGui(Clone)/Inventory_screen with the
    /// parts the plugin uses: the split dialog, the item text area, the chest panel and the recipe list.
    /// </summary>
    public static InventoryGui Create()
    {
        var ingameGui = Ui("IngameGui(Clone)", Ui("PixelFix", Ui("LoadingGUI", new GameObject("_GameMain").transform)));
        var screen = Ui("Inventory_screen", ingameGui);
        var root = Ui("root", screen);

        var split = Ui("SplitDialog", root);
        split.gameObject.SetActive(false);
        var win = Ui("win_bkg", split);
        Ui("Icon_bkg", win, typeof(Image));
        Ui("Slider", win);
        Label("Text", win, "Split");
        Label("amount", win, "1/1");
        Ui("bkg", win, typeof(Image));
        Label("Text", Ui("Button_cancel", win, typeof(Button)), "Cancel");
        Label("Text", Ui("Button_ok", win, typeof(Button)), "OK");

        var content = Ui("Content", Ui("ScrollArea", Ui("TextArea", Ui("Texts_frame", Ui("Texts", root)), typeof(Image))));
        Label("Name", content, "");
        Label("Description", content, "");

        Ui("PlayerGrid", Ui("Player", root), typeof(InventoryGrid));
        var chestPanel = Ui("Container", root);
        chestPanel.gameObject.SetActive(false);
        Ui("ContainerGrid", chestPanel, typeof(InventoryGrid));
        var takeAll = Ui("TakeAll", chestPanel, typeof(Button), typeof(UIGamePad));
        Label("Text", takeAll, "Take all");

        var recipeList = Ui("RecipeList", Ui("Crafting", root));
        var recipes = Ui("Recipes", recipeList);
        Ui("ListRoot", recipes);
        var element = Ui("RecipeElement", recipes, typeof(Button));
        Ui("icon", element, typeof(Image));
        Label("name", element, "");
        Ui("Durability", element, typeof(Image));
        Ui("QualityLevel", element);
        Ui("RecipeScroll", recipeList, typeof(Scrollbar));

        var gui = screen.gameObject.AddComponent<InventoryGui>();
        gui.m_playerGrid = root.Find("Player/PlayerGrid").GetComponent<InventoryGrid>();
        gui.m_containerGrid = chestPanel.Find("ContainerGrid").GetComponent<InventoryGrid>();
        gui.m_takeAllButton = takeAll.GetComponent<Button>();
        gui.m_takeAllButton.GetComponent<UIGamePad>().m_zinputKey = "JoyButtonY";
        return gui;
    }

    static Transform Ui(string name, Transform parent, params Type[] components)
    {
        var ui = new GameObject(name, components.Append(typeof(RectTransform)).ToArray());
        ui.transform.parent = parent;
        return ui.transform;
    }

    static void Label(string name, Transform parent, string text)
    {
        Ui(name, parent, typeof(Text)).GetComponent<Text>().text = text;
    }
}
