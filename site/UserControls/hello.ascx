<%@ Control Language="C#" ClassName="Hello" %>
<script runat="server">
    public string Title { get; set; }
    public int Count { get; set; }
</script>
<p class="hello"><%= Title %> x <%= Count %></p>
