// Stand-in for the game's inventory screen (global namespace): InventoryGui with the player's and
// the open container's grids, dragging, quick moves and the take-all / stack-all buttons. It turns
// the player's clicks into the game's own calls; written from the plug-in's calls, no copy of the
// game's code, nothing drawn.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_container;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public InventoryGrid m_playerGrid;
    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;
    private bool m_visible;

    // Host: the screen is built as the game scene loads: the player's grid, and the container
    // panel whose grid sits in a scroll view four rows high, with its two buttons.
    public static void Create()
    {
        var root = new GameObject("InventoryGui", typeof(RectTransform));
        instance = root.AddComponent<InventoryGui>();
        instance.m_playerGrid = InventoryGrid.Create("PlayerGrid", root.transform);

        var panel = new GameObject("Container", typeof(RectTransform));
        instance.m_container = (RectTransform)panel.transform;
        instance.m_container.SetParent(root.transform, false);
        instance.m_container.sizeDelta = new Vector2(590f, 420f);
        var scroll = new GameObject("ContainerScroll", typeof(RectTransform), typeof(ScrollRect));
        scroll.transform.SetParent(panel.transform, false);
        ((RectTransform)scroll.transform).sizeDelta = new Vector2(570f, 4 * InventoryGrid.ElementSpace);
        var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
        var viewRect = (RectTransform)viewport.transform;
        viewRect.SetParent(scroll.transform, false);
        viewRect.anchorMin = Vector2.zero;
        viewRect.anchorMax = Vector2.one;
        instance.m_containerGrid = InventoryGrid.Create("ContainerGrid", viewport.transform);
        var scrollRect = scroll.GetComponent<ScrollRect>();
        scrollRect.viewport = viewRect;
        scrollRect.content = instance.m_containerGrid.m_gridRoot;
        scrollRect.horizontal = false;

        instance.m_takeAllButton = NewButton("Take all", panel.transform, instance.OnTakeAll);
        instance.m_stackAllButton = NewButton("Place stacks", panel.transform, instance.OnStackAll);
        panel.SetActive(false);
    }

    private static Button NewButton(string label, Transform parent, UnityEngine.Events.UnityAction onClick)
    {
        var go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        var text = new GameObject("Text", typeof(RectTransform), typeof(Text));
        text.transform.SetParent(go.transform, false);
        text.GetComponent<Text>().text = label;
        var button = go.GetComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }

    // Opens the inventory with `container` beside it (null: the player's alone); the container
    // loads its ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        m_container.gameObject.SetActive(container);
        if (!container) return;
        container.Load();
        m_takeAllButton.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (m_currentContainer) CloseContainer();
        SetupDragItem(null, null, 0);
        m_visible = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CloseContainer()
    {
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    // Once a frame: a container that is gone closes; the grids show the inventories as they are now.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_visible || !Player.m_localPlayer) return;
        if (m_currentContainer is object && !m_currentContainer) CloseContainer();
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
        if (m_currentContainer) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    // A click on a slot: drops what is dragged there, moves the item to the other side with ctrl,
    // or picks it up.
    internal void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, bool ctrl)
    {
        if (m_dragItem != null)
        {
            grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            SetupDragItem(null, null, 0);
        }
        else if (item != null && ctrl && m_currentContainer)
        {
            var player = Player.m_localPlayer.GetInventory();
            var container = m_currentContainer.GetInventory();
            if (grid == m_containerGrid) player.MoveItemToThis(container, item);
            else container.MoveItemToThis(player, item);
        }
        else if (item != null)
        {
            SetupDragItem(item, grid.GetInventory(), item.m_stack);
        }
    }

    // Host: the player lets go of the dragged item outside the window.
    public void OnDropOutside()
    {
        if (m_dragItem == null) return;
        Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 0);
    }

    private void OnTakeAll()
    {
        var from = m_currentContainer.GetInventory();
        foreach (var item in from.GetAllItems().ToList()) Player.m_localPlayer.GetInventory().MoveItemToThis(from, item);
    }

    private void OnStackAll() => m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory());
}

public class InventoryElement
{
    public Vector2i m_pos;
    public GameObject m_go;
    public Image m_icon;
    public Text m_amount;
    public string m_tooltip = "";
}

public class InventoryGrid : MonoBehaviour
{
    internal const float ElementSpace = 70f;

    public RectTransform m_gridRoot;
    public float m_elementSpace = ElementSpace;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    private Inventory m_inventory;
    private int m_width;
    private int m_height;

    internal static InventoryGrid Create(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var grid = go.AddComponent<InventoryGrid>();
        grid.m_gridRoot = (RectTransform)go.transform;
        grid.m_gridRoot.SetParent(parent, false);
        grid.m_gridRoot.anchorMin = grid.m_gridRoot.anchorMax = new Vector2(0f, 1f);
        grid.m_gridRoot.pivot = new Vector2(0f, 1f);
        return grid;
    }

    public Inventory GetInventory() => m_inventory;

    internal void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        UpdateGui(Player.m_localPlayer, null);
    }

    // One element per slot with its item's icon, name and count; the root is rows x m_elementSpace.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (w != m_width || h != m_height)
        {
            foreach (var e in m_elements) Destroy(e.m_go);
            m_elements.Clear();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    m_elements.Add(NewElement(x, y));
            m_width = w;
            m_height = h;
        }
        m_gridRoot.sizeDelta = new Vector2(w * m_elementSpace, h * m_elementSpace);
        foreach (var e in m_elements)
        {
            e.m_icon.sprite = null;
            e.m_amount.text = "";
            e.m_tooltip = "";
        }
        foreach (var item in m_inventory.GetAllItems())
        {
            var e = GetElement(item.m_gridPos.x, item.m_gridPos.y, w);
            e.m_icon.sprite = item.GetIcon();
            e.m_tooltip = Localization.instance.Localize(item.m_shared.m_name);
            e.m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
    }

    private InventoryElement NewElement(int x, int y)
    {
        var go = new GameObject("Element", typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)go.transform;
        rect.SetParent(m_gridRoot, false);
        rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
        rect.sizeDelta = new Vector2(m_elementSpace - 6f, m_elementSpace - 6f);
        var amount = new GameObject("Amount", typeof(RectTransform), typeof(Text));
        amount.transform.SetParent(go.transform, false);
        return new InventoryElement { m_pos = new Vector2i(x, y), m_go = go, m_icon = go.GetComponent<Image>(), m_amount = amount.GetComponent<Text>() };
    }

    private InventoryElement GetElement(int x, int y, int width) => m_elements[y * width + x];

    // The dragged item lands at the slot: its amount moves from the inventory it came from.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory.GetItemAt(pos.x, pos.y) == item) return true;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    // Host: the player clicks the slot at `pos`, with ctrl held or not.
    public void Click(Vector2i pos, bool ctrl = false) => InventoryGui.instance.OnSelectedItem(this, m_inventory.GetItemAt(pos.x, pos.y), pos, ctrl);
}
