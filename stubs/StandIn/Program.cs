// Stand-in for the Stripe API and the SMS gateway, for local runs and tests only. It answers just the
// Stripe calls the API makes (tokens, customers, charges) and keeps everything in memory. A charge is
// unpaid unless a test first calls POST /stand-in/paid?email=... for the customer's e-mail.
// The SMS gateway part records each posted message and lists them on GET /sms.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var customers = new ConcurrentDictionary<string, string>();
var paidEmails = new ConcurrentDictionary<string, bool>();
var messages = new ConcurrentQueue<JsonNode>();
string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N")[..14];

app.MapPost("/v1/tokens", (HttpRequest request) =>
{
    var form = request.Form;
    var number = form["card[number]"].ToString();
    return Results.Json(new
    {
        id = NewId("tok"), @object = "token", type = "card",
        card = new { id = NewId("card"), @object = "card", last4 = number.Length >= 4 ? number[^4..] : number, exp_month = long.Parse(form["card[exp_month]"]), exp_year = long.Parse(form["card[exp_year]"]), name = form["card[name]"].ToString() }
    });
});

app.MapPost("/v1/customers", (HttpRequest request) =>
{
    var form = request.Form;
    var id = NewId("cus");
    customers[id] = form["email"];
    return Results.Json(new { id, @object = "customer", email = form["email"].ToString(), name = form["name"].ToString(), default_source = form["source"].ToString() });
});

app.MapPost("/v1/charges", (HttpRequest request) =>
{
    var form = request.Form;
    var customer = form["customer"].ToString();
    if (!customers.TryGetValue(customer, out var email))
    {
        return Results.Json(new { error = new { type = "invalid_request_error", message = "No such customer: " + customer } }, statusCode: 400);
    }
    var paid = paidEmails.ContainsKey(email);
    return Results.Json(new
    {
        id = NewId("ch"), @object = "charge", amount = long.Parse(form["amount"]), currency = form["currency"].ToString(), customer,
        description = form["description"].ToString(), receipt_email = form["receipt_email"].ToString(), paid, status = paid ? "succeeded" : "pending"
    });
});

app.MapPost("/stand-in/paid", (string email) =>
{
    paidEmails[email] = true;
    return Results.Ok();
});

app.MapPost("/sms", async (HttpRequest request) =>
{
    messages.Enqueue(await JsonNode.ParseAsync(request.Body));
    return Results.Ok(new { status = "sent" });
});

app.MapGet("/sms", () => messages.ToArray());

app.Run();
